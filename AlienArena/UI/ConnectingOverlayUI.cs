using UnityEngine;

/// <summary>
/// Adds no behaviour; every base hook keeps its empty default.
/// </summary>
public class ConnectingOverlayUI : BaseShitUI {
}
