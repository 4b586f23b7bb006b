// Stand-in for Bannerlord's API (TaleWorlds.DotNet), written from this mod's calls.
namespace TaleWorlds.DotNet
{
    /// <summary>Base of the objects that the engine owns (scenes, entities).</summary>
    public abstract class NativeObject
    {
    }
}
