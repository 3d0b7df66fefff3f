// Stand-in for the game host's manager, console and mod-loading types (GameManager, SdtdConsole,
// Mod, IModApi); not the game. The methods the mod patches are real, non-inlined methods.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Mod
{
}

/// <summary>What the game host calls on a mod once it has loaded it.</summary>
public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class GameManager
{
    public static GameManager Instance;
    public World World;

    /// <summary>Called once a frame by the game loop; the frame's game work is not simulated here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    /// <summary>Applies block changes to the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeBlocks(string _changedByPlayer, List<BlockChangeInfo> _blocksToChange)
    {
        var pos = default(Vector3i);
        foreach (var change in _blocksToChange)
            if (change.bChangeBlockValue && change.blockValueRef.TryGetBlockPos(ref pos))
                World.SetBlock(pos, change.blockValue, true, true);
    }

    /// <summary>Sends a chat message to every player; here it is written to the console.</summary>
    public void ChatMessageServer(string _mainName, string _msg) => Debug.Log("[Chat] " + _msg);
}

public class SdtdConsole
{
    public static SdtdConsole Instance = new SdtdConsole();

    /// <summary>Runs a console command; only "say" (a chat line to every player) is known here.</summary>
    public List<string> ExecuteSync(string _command, object _senderInfo)
    {
        if (!_command.StartsWith("say ")) return new List<string> { "Unknown command: " + _command };
        Debug.Log("[Chat] " + _command.Substring(4).Trim('"'));
        return new List<string>();
    }
}
