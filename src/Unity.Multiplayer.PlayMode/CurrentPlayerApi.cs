// Stand-in for Unity.Multiplayer.PlayMode's CurrentPlayerApi (Unity's Multiplayer Play Mode package): CurrentPlayer only holds it in a field and clears it on entering play mode; no member is called.
namespace Unity.Multiplayer.PlayMode
{
    internal sealed class CurrentPlayerApi
    {
    }
}
