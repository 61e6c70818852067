using System;
using System.Collections.Generic;
using JalteRio.Utils.Extensions;
using UnityEngine;

namespace JalteRio.Utils
{
    // Views spawned from one prefab under a container, one view for each item of data.
    [Serializable]
    public class ViewAbleCollection<TView, TContainer, TData>
        where TView : Component, IViewAble<TData>
        where TContainer : Component
    {
        [SerializeField] private TView _prefab;
        [SerializeField] private TContainer _container;
        /// <summary>
        /// Serialized, so views made earlier are kept and reused; this class never destroys one.
        /// </summary>
        [SerializeField] private List<TView> _views = new();

        /// <summary>
        /// Valid until a new view is spawned, which may grow the list.
        /// </summary>
        public ReadOnlySpan<TView> AsSpan() => _views.AsSpan();

        public List<TView>.Enumerator GetEnumerator() => _views.GetEnumerator();

        // Spawns inactive views up to index when there are not enough.
        public TView GetViewAble(int index)
        {
            // Fills every gap, so asking for index 5 on an empty list spawns six views.
            while (_views.Count <= index)
            {
                TView view = UnityEngine.Object.Instantiate(_prefab, _container.transform);
                // Spawned inactive; SetViews activates only the views it uses.
                view.gameObject.SetActive(false);
                _views.Add(view);
            }

            return _views[index];
        }

        // Returns the views in use; the ones left over are disabled.
        public ReadOnlySpan<TView> SetViews(IEnumerable<TData> data)
        {
            int count = 0;
            foreach (TData item in data)
            {
                TView view = GetViewAble(count++);
                // Activated before View is set, so the view's enable logic runs before its data
                // arrives.
                view.gameObject.SetActive(true);
                ((IViewAble<TData>)view).View = item;
            }

            // Views beyond the data are only hidden and kept for later calls.
            for (int i = count; i < _views.Count; i++)
                _views[i].gameObject.SetActive(false);

            return AsSpan()[..count];
        }

        public void DisableAll()
        {
            foreach (TView view in _views)
                view.gameObject.SetActive(false);
        }
    }
}
