/*
 * Animates a two-point line that moves from Origin toward Destination, then destroys its own
 * object. Begin must run first because it sets the renderer that Draw uses. The drawn segment is
 * at most 1.2 units long, so it reads as a moving bolt rather than a growing beam.
 */
using UnityEngine;

namespace VariantWeaver;

internal sealed class PropHuntBoltVisual : MonoBehaviour
{
    internal Vector3 Origin;
    internal Vector3 Destination;
    internal float Duration;
    internal bool Observer;
    private LineRenderer line;
    private Vector3 direction;
    private float distance;
    private float elapsed;

    internal void Begin(LineRenderer renderer, Vector3 origin, Vector3 destination, bool observer)
    {
        line = renderer;
        Origin = origin;
        Destination = destination;
        Observer = observer;
        distance = Vector3.Distance(origin, destination);
        direction = distance > 0.001f ? (destination - origin) / distance : Vector3.forward;
        // The bolt travels at 110 units per second, clamped. For example, 22 units gives 0.2 s,
        // while 5 units gives 0.045 s, which is raised to 0.18 s.
        Duration = Mathf.Clamp(distance / 110f, 0.18f, 0.8f);
        Draw(0f);
    }

    private void Update()
    {
        elapsed += Mathf.Min(Time.unscaledDeltaTime, Duration * 0.25f);
        if (elapsed >= Duration + 0.12f)
        {
            Destroy(gameObject);
            return;
        }

        Draw(Mathf.Clamp01(elapsed / Duration));
    }

    private void Draw(float progress)
    {
        float fill = Mathf.Min(distance, Mathf.Max(0.15f, distance * progress));
        float tail = Mathf.Max(0f, fill - 1.2f);
        line.SetPosition(0, Origin + direction * tail);
        line.SetPosition(1, Origin + direction * fill);
    }
}
