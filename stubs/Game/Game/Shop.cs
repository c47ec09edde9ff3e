// Stand-in for the game's shops: stock items with a price label that a player buys with money (or steals), held by a shop controller.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

public class ShopItemController : BraveBehaviour, IPlayerInteractable
{
    public enum ShopCurrencyType { COINS, META_CURRENCY, KEYS, BLANKS }

    public PickupObject item;
    public ShopCurrencyType CurrencyType = ShopCurrencyType.COINS;
    public bool IsResourcefulRatKey;
    public BaseShopController parentShop;
    private bool pickedUp;

    public int ModifiedPrice { get { return item == null ? 0 : item.purchasePrice; } }
    public bool Acquired { get { return pickedUp; } }

    /// <summary>Puts a stock item for the pickup at the position, with its price shown.</summary>
    public void Initialize(PickupObject stock, BaseShopController shop)
    {
        item = stock;
        parentShop = shop;
        if (sprite == null) tk2dSprite.AddComponent(gameObject, StandInArt.Collection("ShopCollection"), 0);
        if (GameUIRoot.Instance != null) GameUIRoot.Instance.RegisterDefaultLabel(transform, new Vector3(0f, -0.5f, 0f), ModifiedPrice.ToString());
    }

    public float GetDistanceToPoint(Vector2 point) { return pickedUp || item == null ? float.MaxValue : Vector2.Distance(transform.position.XY(), point); }

    /// <summary>Buys the item when the player can pay: it is paid for, given, and (unless it persists) leaves the shelf.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(PlayerController player)
    {
        if (pickedUp || item == null || player == null) return;
        if (!Pay(player)) return;
        GiveTo(player);
        player.HandleItemPurchased(this);
        if (parentShop != null) parentShop.PurchaseItem(this, true, true);
        else if (!item.PersistsOnPurchase) { pickedUp = true; GameUIRoot.Instance.DeregisterDefaultLabel(transform); gameObject.SetActive(false); }
    }

    /// <summary>Takes the item without paying.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceSteal(PlayerController player)
    {
        if (pickedUp || item == null || player == null) return;
        GiveTo(player);
        player.HandleItemStolen(this);
        pickedUp = true;
        GameUIRoot.Instance.DeregisterDefaultLabel(transform);
        if (sprite != null && sprite.Renderer != null) sprite.Renderer.enabled = false;
    }

    private bool Pay(PlayerController player)
    {
        PlayerConsumables wallet = player.carriedConsumables;
        switch (CurrencyType)
        {
            case ShopCurrencyType.KEYS:
                if (wallet.KeyBullets < ModifiedPrice) return false;
                wallet.KeyBullets -= ModifiedPrice; return true;
            case ShopCurrencyType.META_CURRENCY:
                return true;
            case ShopCurrencyType.BLANKS:
                if (player.Blanks < ModifiedPrice) return false;
                player.Blanks -= ModifiedPrice; return true;
            default:
                if (wallet.Currency < ModifiedPrice) return false;
                wallet.Currency -= ModifiedPrice; return true;
        }
    }

    private void GiveTo(PlayerController player)
    {
        PickupObject copy = Instantiate(item, player.transform.position, Quaternion.identity);
        copy.gameObject.SetActive(true);
        copy.Interact(player);
    }

    internal void RemoveFromShelf()
    {
        pickedUp = true;
        if (GameUIRoot.Instance != null) GameUIRoot.Instance.DeregisterDefaultLabel(transform);
        gameObject.SetActive(false);
    }
}

public class BaseShopController : BraveBehaviour
{
    public List<ShopItemController> m_itemControllers = new List<ShopItemController>();
    public RoomHandler room;
    public int ItemsSold { get; private set; }

    /// <summary>Fills the shop's shelf from the pickup ids, in a row from its position, with the shopkeeper beside it.</summary>
    public void StockShop(IList<int> ids)
    {
        GameObject keeper = new GameObject("Shopkeeper");
        keeper.transform.SetParent(transform, false);
        keeper.transform.localPosition = new Vector3(-1.5f, 0f, 0f);
        keeper.AddComponent<Shopkeeper>();
        for (int i = 0; i < ids.Count; i++)
        {
            PickupObject stock = PickupObjectDatabase.GetById(ids[i]);
            if (stock == null) continue;
            GameObject slot = new GameObject("ShopItem_" + stock.itemName);
            slot.transform.SetParent(transform, false);
            slot.transform.localPosition = new Vector3(i * 1.5f, 0f, 0f);
            ShopItemController controller = slot.AddComponent<ShopItemController>();
            controller.Initialize(stock, this);
            m_itemControllers.Add(controller);
        }
    }

    /// <summary>Records a sale; stock that does not persist leaves the shelf.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void PurchaseItem(ShopItemController item, bool actualPurchase = true, bool allowSign = true)
    {
        if (actualPurchase) ItemsSold++;
        if (!item.item.PersistsOnPurchase) { m_itemControllers.Remove(item); item.RemoveFromShelf(); }
    }
}

/// <summary>The older shop kind, kept beside the base shop.</summary>
public class ShopController : BaseShopController
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void PurchaseItem(ShopItemController item, bool actualPurchase = true, bool allowSign = true)
    {
        if (!item.item.PersistsOnPurchase) { m_itemControllers.Remove(item); item.RemoveFromShelf(); }
    }
}

/// <summary>The shop's keeper: talking to it shows a greeting and asks what the player wants.</summary>
public class Shopkeeper : BraveBehaviour, IPlayerInteractable
{
    private static readonly string[] Responses = { "Browse", "Leave" };
    private bool m_asking;

    public float GetDistanceToPoint(Vector2 point) { return m_asking ? float.MaxValue : Vector2.Distance(transform.position.XY(), point); }

    public void Interact(PlayerController player)
    {
        TextBoxManager.ShowTextBox(transform.position + new Vector3(0f, 1.5f, 0f), transform, -1f, "Welcome! Take a look around.");
        m_asking = GameUIRoot.Instance != null && GameUIRoot.Instance.DisplayPlayerConversationOptions(player, Responses);
    }

    /// <summary>Answers the response the player picked, then the greeting goes away.</summary>
    private void Update()
    {
        int response;
        if (!m_asking || GameUIRoot.Instance == null || !GameUIRoot.Instance.GetPlayerConversationResponse(out response)) return;
        m_asking = false;
        TextBoxManager.ShowTextBox(transform.position + new Vector3(0f, 1.5f, 0f), transform, 2f, response == 0 ? "Pick anything you like." : "Come back soon!");
    }
}
