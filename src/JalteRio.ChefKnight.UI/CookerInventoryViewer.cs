/*
 * Shows the ingredient slots of a cooker's current recipe, with plus-sign transforms placed
 * between them. Assigning View stores the cooker and calls Refresh. Refresh builds one (cooker,
 * slot handle) pair per recipe entry and hands them to the view collection. The collection's
 * returned views then set the plus-sign order, so each slot is followed by a sign except the last,
 * and spare signs are hidden.
 */
using JalteRio.ChefKnight.Economy;
using JalteRio.Utils;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using MoreMountains.Tools;
using LitMotion;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using LitMotion.Adapters;

namespace JalteRio.ChefKnight.UI {
public class CookerInventoryViewer : UIBehaviour, IViewAble<Cooker> {

    [SerializeField] private ViewAbleCollection<CookerInventorySlotViewer, LayoutGroup, (Cooker cooker, InventorySlotHandle slot)> _resourceViews;
    [SerializeField] private Transform[] _plusSigns;

    private Cooker _view;
    public Cooker View { get => _view;
        set {
            _view = value;
            Refresh();
        }
    }

    public void RebindCurrentRecipe() {
        // Reassigning View reruns Refresh after the cooker's recipe has changed, and the guard
        // skips that when no cooker is bound.
        if (!_view) return;
        View = _view;
    }

    public void Refresh() {
        // With no recipe or an empty one, nothing is touched, so the previously shown slots and
        // signs stay as they were.
        if (_view.CurrentRecipe && _view.CurrentRecipe.Count > 0)
            UpdatePlusSigns(_resourceViews.SetViews(_view.CurrentRecipe.Select(so => (_view, new InventorySlotHandle(ref _view.Input, so.obj)))));
    }

    private void UpdatePlusSigns(ReadOnlySpan<CookerInventorySlotViewer> views) {
        int i = 0;
        views = views[..^1]; // Last one has no plus sign following
        foreach (var cookerInventorySlotViewer in views) {
            // With three views, slot 0 gets sibling index 0 and sign 0 gets 1, then slot 1 gets 2
            // and sign 1 gets 3; the last slot is not moved or given a sign.
            cookerInventorySlotViewer.transform.SetSiblingIndex(i * 2);
            var sign = _plusSigns[i];
            sign.SetSiblingIndex(i * 2 + 1);
            sign.gameObject.SetActive(true);
            i++;
        }
        for (; i < _plusSigns.Length; i++)
            _plusSigns[i].gameObject.SetActive(false);
    }
}
}
