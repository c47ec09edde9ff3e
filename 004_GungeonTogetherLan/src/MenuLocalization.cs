/*
 * Turns a language code into translated menu strings for four languages. FromGameLanguage maps a
 * game language name to a code, and Normalize turns any unrecognised code into English. Get then
 * uses the normalized code's position in Codes to pick one column from the Texts table, whose keys
 * are the English strings themselves. A key missing from the table comes back unchanged, so
 * untranslated text still shows in English, and Keys exposes the key set for enumeration.
 */
using System;
using System.Collections.Generic;

namespace GungeonTogether.Lan
{
    /// <summary>Menu-only language selector.</summary>
    public static class MenuLocalization
    {
        /// <summary>
        /// Codes fixes the column order of every Texts array: index 0 English, 1 Spanish, 2
        /// Chinese, 3 Russian. Adding a language means appending a code here, a name in Names at
        /// the same index, and a translation at that index in every Texts array. Get indexes those
        /// arrays directly, so a short array would throw.
        /// </summary>
        public static readonly string[] Codes = { "en", "es", "zh", "ru" };
        /// <summary>
        /// Names[i] is the display label for Codes[i], and each label is written in its own
        /// language.
        /// </summary>
        public static readonly string[] Names = { "English", "Español", "简体中文", "Русский" };

        /// <summary>
        /// Returns the code unchanged only on an exact, case-sensitive match in Codes, because
        /// Array.IndexOf on strings uses ordinal equality. Null, an empty string, "EN" and "de" all
        /// become "en", so the result is always one of the four codes.
        /// </summary>
        public static string Normalize(string code)
        {
            return Array.IndexOf(Codes, code) >= 0 ? code : "en";
        }

        /// <summary>
        /// Null is treated as an empty string, and the name is upper-cased with the invariant
        /// culture, so "spanish", "Spanish" and "SPANISH" all give "es".
        /// </summary>
        public static string FromGameLanguage(string language)
        {
            switch ((language ?? "").ToUpperInvariant())
            {
                case "SPANISH": return "es";
                case "CHINESE": return "zh";
                case "RUSSIAN": return "ru";
                // Every other name, including an empty one, falls back to English, so the menu
                // shows English text for languages it has no column for.
                default: return "en";
            }
        }

        /// <summary>
        /// Each key is the English text, and each value holds one translation per entry of Codes in
        /// that same order, with element 0 repeating the key. Every array must have exactly
        /// Codes.Length elements. Lookup uses the default string comparer, which is case-sensitive
        /// and ordinal. Callers must therefore pass the exact text, including the ellipsis
        /// character, the middle dot, trailing punctuation and embedded newlines, or they get the
        /// key back untranslated.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            { "HOST", new[] { "HOST", "ANFITRIÓN", "主机", "ХОСТ" } },
            { "JOIN", new[] { "JOIN", "UNIRSE", "加入", "ПОДКЛЮЧЕНИЕ" } },
            { "Listen address", new[] { "Listen address", "Dirección de escucha", "监听地址", "Адрес хоста" } },
            { "Host Radmin / LAN IPv4", new[] { "Host Radmin / LAN IPv4", "IPv4 Radmin / LAN del anfitrión", "主机 Radmin / 局域网 IPv4", "Radmin / LAN IPv4 хоста" } },
            { "TCP port", new[] { "TCP port", "Puerto TCP", "TCP 端口", "Порт TCP" } },
            { "Room code - use the same code on both PCs", new[] { "Room code - use the same code on both PCs", "Código de sala: igual en ambos equipos", "房间代码：两台电脑必须一致", "Код комнаты — одинаковый на обоих ПК" } },
            { "PLAYER TWO · RUN CHARACTER", new[] { "PLAYER TWO · RUN CHARACTER", "JUGADOR DOS · PERSONAJE", "玩家二 · 角色", "ВТОРОЙ ИГРОК · ПЕРСОНАЖ" } },
            { "Your friend chooses a hero on their PC", new[] { "Your friend chooses a hero on their PC", "Tu amigo elige un personaje en su equipo", "好友在自己的电脑上选择角色", "Друг выбирает персонажа на своём ПК" } },
            { "CREATE ROOM", new[] { "CREATE ROOM", "CREAR SALA", "创建房间", "СОЗДАТЬ КОМНАТУ" } },
            { "JOIN BY IP", new[] { "JOIN BY IP", "UNIRSE POR IP", "通过 IP 加入", "ПОДКЛЮЧИТЬСЯ ПО IP" } },
            { "WAITING FOR CONNECTION…", new[] { "WAITING FOR CONNECTION…", "ESPERANDO CONEXIÓN…", "等待连接…", "ОЖИДАНИЕ ПОДКЛЮЧЕНИЯ…" } },
            { "RUN STARTED", new[] { "RUN STARTED", "PARTIDA INICIADA", "冒险已开始", "ЗАБЕГ НАЧАТ" } },
            { "START RUN", new[] { "START RUN", "INICIAR PARTIDA", "开始冒险", "НАЧАТЬ ЗАБЕГ" } },
            { "WAITING FOR HOST TO START…", new[] { "WAITING FOR HOST TO START…", "ESPERANDO AL ANFITRIÓN…", "等待主机开始…", "ОЖИДАНИЕ СТАРТА ХОСТА…" } },
            { "Check the address and room code on both PCs.", new[] { "Check the address and room code on both PCs.", "Comprueba la dirección y el código en ambos equipos.", "请检查两台电脑的地址和房间代码。", "Проверьте адрес и код комнаты на обоих ПК." } },
            { "Share your Radmin / LAN IPv4 and room code with your friend.", new[] { "Share your Radmin / LAN IPv4 and room code with your friend.", "Comparte tu IPv4 Radmin / LAN y el código de sala.", "将 Radmin / 局域网 IPv4 和房间代码发给好友。", "Передайте другу свой Radmin / LAN IPv4 и код комнаты." } },
            { "Both players must be on the same LAN or Radmin network.", new[] { "Both players must be on the same LAN or Radmin network.", "Ambos jugadores deben estar en la misma red LAN o Radmin.", "两位玩家必须位于同一局域网或 Radmin 网络。", "Оба игрока должны быть в одной сети LAN или Radmin." } },
            { "DISCONNECT / FOYER", new[] { "DISCONNECT / FOYER", "DESCONECTAR / VESTÍBULO", "断开 / 返回大厅", "ОТКЛЮЧИТЬСЯ / ХОЛЛ" } },
            { "DETAILS", new[] { "DETAILS", "DETALLES", "详细信息", "ПОДРОБНОСТИ" } },
            { "CLOSE · Esc", new[] { "CLOSE · Esc", "CERRAR · Esc", "关闭 · Esc", "ЗАКРЫТЬ · Esc" } },
            { "Close menu: Esc or Ctrl+P", new[] { "Close menu: Esc or Ctrl+P", "Cerrar menú: Esc o Ctrl+P", "关闭菜单：Esc 或 Ctrl+P", "Закрыть меню: Esc или Ctrl+P" } },
            { "Normal saves are active.\n\nFor co-op, use Start Modded in a separate mod profile.", new[] { "Normal saves are active.\n\nFor co-op, use Start Modded in a separate mod profile.", "Están activos los guardados normales.\n\nPara jugar en cooperativo, usa Start Modded en un perfil separado.", "当前使用普通存档。\n\n联机时，请在独立模组配置中选择 Start Modded。", "Активны обычные сохранения.\n\nДля коопа используйте Start Modded в отдельном профиле модов." } },
            { "RULES", new[] { "RULES", "REGLAS", "规则", "ПРАВИЛА" } },
            { "BACK", new[] { "BACK", "VOLVER", "返回", "НАЗАД" } },
            { "RUN RULES", new[] { "RUN RULES", "REGLAS DE PARTIDA", "冒险规则", "ПРАВИЛА ЗАБЕГА" } },
            { "The host chooses before the run. Both PCs use these rules.", new[] { "The host chooses before the run. Both PCs use these rules.", "El anfitrión decide antes de empezar. Las reglas se aplican a ambos.", "开始前由主机选择，双方使用相同规则。", "Хост выбирает до старта. Правила действуют для обоих ПК." } },
            { "Separate money", new[] { "Separate money", "Dinero individual", "独立金币", "Раздельные деньги" } },
            { "Enemy money goes to the last attacker. Boss money is split equally. Other coins go to the collector.", new[] { "Enemy money goes to the last attacker. Boss money is split equally. Other coins go to the collector.", "El dinero de enemigos va al último atacante. El de jefes se reparte. Las demás monedas son de quien las recoge.", "敌人金币归最后攻击者；首领金币平分；其他金币归拾取者。", "Деньги врагов получает последний атаковавший. Деньги босса делятся поровну. Прочие монеты получает подобравший." } },
            { "Separate keys", new[] { "Separate keys", "Llaves individuales", "独立钥匙", "Раздельные ключи" } },
            { "Each player keeps and spends their own keys.", new[] { "Each player keeps and spends their own keys.", "Cada jugador conserva y gasta sus propias llaves.", "每位玩家独立持有并消耗钥匙。", "Каждый хранит и тратит собственные ключи." } },
            { "Personal chests and shops", new[] { "Personal chests and shops", "Cofres y tiendas individuales", "个人宝箱和商店", "Личные сундуки и магазины" } },
            { "Open your own chest with your own payment and independent random loot. Shop stock is separate.", new[] { "Open your own chest with your own payment and independent random loot. Shop stock is separate.", "Abre tu cofre con un pago propio y botín aleatorio independiente. Cada uno tiene su stock en tiendas.", "各自支付并开启宝箱，独立随机奖励；商店库存分别购买。", "Каждый отдельно оплачивает и открывает сундук со случайной наградой. Покупки в магазине раздельные." } },
            { "Special quest chests, mimics and unlock shops keep native shared rules. Personal chests cannot be broken.", new[] { "Special quest chests, mimics and unlock shops keep native shared rules. Personal chests cannot be broken.", "Los cofres especiales, mímicos y tiendas de desbloqueo conservan sus reglas. Los cofres personales no se pueden romper.", "特殊任务箱、拟态怪和解锁商店保留原规则。个人宝箱无法破坏。", "Особые квестовые сундуки, мимики и магазины разблокировок работают по обычным правилам. Личные сундуки нельзя разбить." } },
            { "ON", new[] { "ON", "SÍ", "开", "ВКЛ" } },
            { "OFF", new[] { "OFF", "NO", "关", "ВЫКЛ" } },
            { "Connected", new[] { "Connected", "Conectado", "已连接", "Подключено" } },
            { "smoothing", new[] { "smoothing", "suavizado", "平滑", "сглаживание" } },
            { "response", new[] { "response", "respuesta", "响应", "отклик" } },
            { "Cultist", new[] { "Cultist", "Sectario", "邪教徒", "Культист" } },
            { "Pilot", new[] { "Pilot", "Piloto", "飞行员", "Пилот" } },
            { "Marine", new[] { "Marine", "Marine", "陆战队员", "Морпех" } },
            { "Convict", new[] { "Convict", "Convicta", "罪犯", "Каторжница" } },
            { "Hunter", new[] { "Hunter", "Cazadora", "猎人", "Охотница" } },
            { "NETWORK CO-OP", new[] { "NETWORK CO-OP", "COOPERATIVO EN RED", "网络合作", "СЕТЕВОЙ КООП" } },
            { "Entering the Breach...", new[] { "Entering the Breach...", "Entrando en la Brecha...", "正在进入大厅…", "Вход в Разлом…" } },
            { "Foyer loading timed out.", new[] { "Foyer loading timed out.", "Se agotó el tiempo de carga del vestíbulo.", "大厅加载超时。", "Истекло время загрузки холла." } },
            { "Choose a character in the foyer before connecting.", new[] { "Choose a character in the foyer before connecting.", "Elige un personaje en el vestíbulo antes de conectarte.", "连接前请在大厅选择角色。", "Перед подключением выберите персонажа в холле." } },
            { "Invalid TCP port.", new[] { "Invalid TCP port.", "Puerto TCP no válido.", "TCP 端口无效。", "Некорректный TCP-порт." } },
            { "Wait for the friend's character selection.", new[] { "Wait for the friend's character selection.", "Espera a que tu amigo elija personaje.", "等待好友选择角色。", "Дождитесь выбора персонажа другом." } },
            { "Wait for the title screen to finish loading.", new[] { "Wait for the title screen to finish loading.", "Espera a que cargue la pantalla de inicio.", "请等待标题画面加载完成。", "Дождитесь загрузки главного меню." } }
        };

        /// <summary>
        /// Exposes the English keys. Dictionary does not promise that enumeration follows the
        /// initializer's order.
        /// </summary>
        public static IEnumerable<string> Keys { get { return Texts.Keys; } }

        /// <summary>
        /// Looks the key up first, then runs the code through Normalize, which yields an index from
        /// 0 to 3, so an unknown code reads the English column. Get("ru", "BACK") gives "НАЗАД",
        /// and Get("fr", "BACK") gives "BACK". Get("es", "Missing") returns "Missing" unchanged,
        /// and a null key returns an empty string.
        /// </summary>
        public static string Get(string code, string key)
        {
            string[] values;
            // The null check must come before TryGetValue, because Dictionary throws on a null
            // key.
            return key != null && Texts.TryGetValue(key, out values) ? values[Array.IndexOf(Codes, Normalize(code))] : key ?? "";
        }
    }
}
