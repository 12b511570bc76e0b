namespace g3
{
    /// <summary>
    /// Moves a point onto a target; vid names the vertex being moved, where the caller has one.
    /// </summary>
    public interface IProjectionTarget
    {
        Vector3d Project(Vector3d pos, int vid = -1);
    }
}
