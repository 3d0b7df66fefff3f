// Stand-in for the game host's block types (Vector3i, Block, BlockValue, BlockChangeInfo); not the game.
public record struct Vector3i(int x, int y, int z)
{
    public override string ToString() => $"({x}, {y}, {z})";
}

public class Block
{
    private readonly string _name;

    public Block(string name) { _name = name; }

    public string GetBlockName() => _name;
}

public struct BlockValue
{
    public static readonly BlockValue Air = new BlockValue(new Block("air"));

    public Block Block { get; }

    public BlockValue(Block block) { Block = block; }
}

/// <summary>Where a changed block stands in the world.</summary>
public class BlockValueRef
{
    private readonly Vector3i _pos;

    public BlockValueRef(Vector3i pos) { _pos = pos; }

    public bool TryGetBlockPos(ref Vector3i pos) { pos = _pos; return true; }
}

/// <summary>One block change that GameManager.ChangeBlocks applies to the world.</summary>
public class BlockChangeInfo
{
    public bool bChangeBlockValue = true;
    public BlockValue blockValue;
    public BlockValueRef blockValueRef;

    public BlockChangeInfo(Vector3i pos, BlockValue value)
    {
        blockValue = value;
        blockValueRef = new BlockValueRef(pos);
    }
}
