// Stand-in for the game's LayerManager: the physics layers the level's colliders sit on, and their masks.
public static class LayerManager
{
    public static int LAYER_ENEMY_DAMAGABLE { get; } = 13;
    public static int MASK_WORLD { get; } = 1 << 0;
    public static int MASK_ENEMY_DAMAGABLE { get; } = 1 << LAYER_ENEMY_DAMAGABLE;
}
