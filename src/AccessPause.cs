/*
 * Tracks a timed hide that Poll ends only once its deadline has passed and the pointer is outside;
 * Resume ends it at once.
 */
namespace RalveTix;

sealed class AccessPause
{
    public bool Active { get; private set; }
    public DateTime Until { get; private set; }

    public void Begin(DateTime now, int seconds)
    {
        Until = now.AddSeconds(seconds);
        Active = true;
    }
    public void Resume() => Active = false;
    public bool Poll(DateTime now, bool pointerInside)
    {
        if (Active && now >= Until && !pointerInside) Active = false;
        return Active;
    }
}
