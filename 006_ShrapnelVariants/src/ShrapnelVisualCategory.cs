/*
 * Kinds of shrapnel piece; Metal and Glass get the plugin's sprites, while Wood keeps the game's
 * sprite.
 */
namespace ShrapnelVariants
{
	internal enum ShrapnelVisualCategory
	{
		Wood = 0,
		Glass = 1,
		Metal = 2
	}
}
