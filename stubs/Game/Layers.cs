// Stand-in for the game's LayerManager: the layers its objects sit on, and the masks queries use.
public static class LayerManager
{
    public const int LAYER_DEFAULT = 0;
    public const int LAYER_ENEMY_DAMAGABLE = 11;
    public const int LAYER_PLAYER_SYNCED = 12;
    public const int LAYER_PLAYER_MOVER = 13;

    public static int MASK_WORLD { get; } = 1 << LAYER_DEFAULT;
    public static int MASK_ENEMY_DAMAGABLE { get; } = 1 << LAYER_ENEMY_DAMAGABLE;
    public static int MASK_BULLETWEAPON_RAY { get; } = MASK_WORLD | MASK_ENEMY_DAMAGABLE;
    public static int MASK_EXPLOSION_TARGETS { get; } = MASK_ENEMY_DAMAGABLE | 1 << LAYER_PLAYER_SYNCED;
    public static int MASK_EXPLOSION_BLOCKERS { get; } = MASK_WORLD;
    public static int MASK_PROJECTILE_BLOCKERS { get; } = MASK_WORLD;
}
