namespace InstantMeshPlus.Core;

public enum TargetMode
{
    FaceCount,
    VertexCount,
    EdgeLength,
}

public enum FieldKind
{
    Orientation,
    Position,
}

public enum GuideMode
{
    Orientation,
    EdgePath,
}
