// Stand-in for the game's LayerManager: the layers the level's colliders sit on, and the masks that pick them.
public static class LayerManager
{
    public const int LAYER_DEFAULT = 0;
    public const int LAYER_INTERACTION = 8;
    public const int LAYER_ENEMY_DAMAGABLE = 9;

    public static int MASK_WORLD => 1 << LAYER_DEFAULT;
    public static int MASK_ENEMY_DAMAGABLE => 1 << LAYER_ENEMY_DAMAGABLE;
}
