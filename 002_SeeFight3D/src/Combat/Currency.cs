/*
 * Currencies a price or reward can be paid in.
 */
namespace SeeFight3D.Combat
{
    public enum Currency { Gold, Pearls, Event }
}
