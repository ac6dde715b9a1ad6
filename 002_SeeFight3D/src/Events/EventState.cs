/*
 * Lifecycle states of a scheduled event, from planning to end.
 */
namespace SeeFight3D.Events
{
    public enum EventState { Scheduled, Starting, Active, Ending, Completed, Cancelled }
}
