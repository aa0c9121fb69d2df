using UnityEngine;
namespace VariantWeaver;

/// <summary>
/// Styles and row width a trade button's cost rows are measured with.
/// </summary>
internal struct TradeButtonSize
{
    public GUIStyle amount;
    public GUIStyle label;
    public float rowWidth;
}
