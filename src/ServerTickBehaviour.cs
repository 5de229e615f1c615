using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace ConVicted;

/// <summary>
/// A small MonoBehaviour attached to the plugin object on the server.
/// An IL2CPP registered type is needed because Unity calls Update() through
/// its native side, which only finds methods named like Unity's.
/// </summary>
public class ServerTickBehaviour : MonoBehaviour
{
    /// <summary>
    /// Used by the interop layer when it wraps an existing native instance.
    /// </summary>
    public ServerTickBehaviour(IntPtr ptr) : base(ptr) { }

    public ServerTickBehaviour()
        : base(ClassInjector.DerivedConstructorPointer<ServerTickBehaviour>())
        => ClassInjector.DerivedConstructorBody(this);

    /// <summary>Runs the server tick once per frame.</summary>
    private void Update()
    {
        // Catching here keeps a throwing tick from reaching Unity, so later frames still tick.
        try { ServerPart.Tick(); }
        catch (Exception e) { ServerPart.LogExceptionOnce("Tick", e); }
    }
}
