using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Keeps a menu row's ">" cursor glyph and its label colours in sync with
/// whether EventSystem currently has this row selected, and reports changes
/// through onSelectionChanged. Also forwards left/right navigation and cancel
/// to the scene.
/// </summary>
public class MenuRow : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IMoveHandler, ICancelHandler
{
    public static readonly Color SelectedColor = Color.white;
    public static readonly Color UnselectedColor = new Color(0.82f, 0.82f, 0.82f);

    public TextMeshProUGUI pointer;
    public TextMeshProUGUI[] texts;

    public Action onLeft, onRight, onCancel;
    public Action<bool> onSelectionChanged;

    public bool IsSelected { get; private set; }

    public void OnSelect(BaseEventData eventData) => Apply(true);
    public void OnDeselect(BaseEventData eventData) => Apply(false);

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Hovering selects the row, so mouse and keyboard share one highlight
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(gameObject);
    }

    public void OnMove(AxisEventData eventData)
    {
        if (eventData.moveDir == MoveDirection.Left) onLeft?.Invoke();
        else if (eventData.moveDir == MoveDirection.Right) onRight?.Invoke();
    }

    public void OnCancel(BaseEventData eventData) => onCancel?.Invoke();

    /// <summary>
    /// A row that is disabled while selected would otherwise keep its highlight, because
    /// EventSystem sends no deselect to it.
    /// </summary>
    void OnDisable() => Apply(false);

    void Apply(bool selected)
    {
        IsSelected = selected;
        if (pointer != null)
            pointer.text = selected ? ">" : "";

        Color c = selected ? SelectedColor : UnselectedColor;
        if (texts != null)
        {
            foreach (TextMeshProUGUI t in texts)
            {
                if (t != null) t.color = c;
            }
        }

        // Fires on every Select or Deselect event and on every disable, even when the state does
        // not change.
        onSelectionChanged?.Invoke(selected);
    }
}
