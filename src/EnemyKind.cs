namespace Alranix.REPO.SuperHotArena
{
    /// <summary>
    /// Sent to clients as a byte, so each value is fixed and must stay the same on every side.
    /// </summary>
    internal enum EnemyKind : byte
    {
        Standard = 0,
        Teleporter = 1,
        Boss = 2
    }
}
