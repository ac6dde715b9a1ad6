/*
 * Design categories; Ship and Named are aliases of Elite.
 */
namespace SeeFight3D.Combat
{
    public enum DesignKind { Elite, Event, Admin, Ship = Elite, Named = Elite }
}
