// Stand-in for the game's mid-run save: what a resumed run is rebuilt from; floors built here start fresh, so it holds nothing.
public class MidGameSaveData
{
}
