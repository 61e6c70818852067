using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace JalteRio.Utils
{
    /// <summary>A list of views spawned from one prefab under a container, one view for each item of data.</summary>
    [Serializable]
    public class ViewAbleCollection<TView, TContainer, TData>
        where TView : Component, IViewAble<TData>
        where TContainer : Component
    {
        [SerializeField] private TView _prefab;
        [SerializeField] private TContainer _container;
        [SerializeField] private List<TView> _views = new();

        public ReadOnlySpan<TView> AsSpan() => CollectionsMarshal.AsSpan(_views);

        public List<TView>.Enumerator GetEnumerator() => _views.GetEnumerator();

        /// <summary>The view at index, spawning (inactive) views up to it when there are not enough.</summary>
        public TView GetViewAble(int index)
        {
            while (_views.Count <= index)
            {
                TView view = UnityEngine.Object.Instantiate(_prefab, _container.transform);
                view.gameObject.SetActive(false);
                _views.Add(view);
            }

            return _views[index];
        }

        /// <summary>Shows each item on its own active view, disables the views left over and returns the ones in use.</summary>
        public ReadOnlySpan<TView> SetViews(IEnumerable<TData> data)
        {
            int count = 0;
            foreach (TData item in data)
            {
                TView view = GetViewAble(count++);
                view.gameObject.SetActive(true);
                ((IViewAble<TData>)view).View = item;
            }

            for (int i = count; i < _views.Count; i++)
                if (_views[i]) _views[i].gameObject.SetActive(false);

            return AsSpan()[..count];
        }

        public void DisableAll()
        {
            foreach (TView view in _views)
                if (view) view.gameObject.SetActive(false);
        }
    }
}
