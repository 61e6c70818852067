/*
 * Shows a bank's resources as inventory slot views: every non-empty stack when no type filter is
 * set, or only the filtered types in filter order. The View setter and OnEnable/OnDisable keep one
 * subscription to the bank's InventoryChanged event, and Refresh rebuilds the slot list from the
 * current bank contents. A cache of revealed resources, seeded from save data on each View
 * assignment and grown as filtered resources appear in the bank, lets a filtered type keep its
 * slot after it was seen once. Gold is looked up even when unrevealed. Ingredients can be limited
 * to one biome and capped in count, and skill purchases play spend feedback on the matching slot.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using JalteRio.ChefKnight.Economy;
using JalteRio.ChefKnight.IO;
using JalteRio.ChefKnight.Progression;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace JalteRio.ChefKnight.UI
{
    public class ResourceBankViewer
        : UIBehaviour
            , IViewAble<UnsafeResourceBankRef>
    {
        private const int DefaultMaxVisibleIngredients = 4;

        [SerializeField]
        private ViewAbleCollection<InventorySlotViewer, LayoutGroup, InventorySlotHandle>
            _resourceViews;

        [SerializeField]
        private ResourceType[] _filter;

        [SerializeField]
        private bool _showOnlyCollectedFilteredResources;

        /// <summary>
        /// Maps each filtered non-ingredient type to its resource once revealed by save data or by
        /// being found in the bank. It is cleared and reseeded on every View assignment, so entries
        /// survive Refresh calls only for the current view.
        /// </summary>
        private readonly Dictionary<ResourceType, Resource> _revealedResources = new Dictionary<ResourceType, Resource>();
        /// <summary>
        /// Cap on ingredient slots, applied only while _hasIngredientBiomeFilter is set.
        /// </summary>
        private int _maxVisibleIngredients = DefaultMaxVisibleIngredients;

        private UnsafeResourceBankRef _view;
        private BiomeId _ingredientBiomeFilter;
        private bool _hasIngredientBiomeFilter;

        public UnsafeResourceBankRef View
        {
            get => _view;
            set
            {
                // Unsubscribes only when enabled, because a disabled component has already
                // unsubscribed in OnDisable and OnEnable will subscribe the new bank later.
                if (isActiveAndEnabled && _view)
                {
                    _view.Bank.InventoryChanged -= OnInventoryChanged;
                }

                _view = value;
                // Runs before Refresh so the revealed set comes from the new view's save data and
                // not from the previous bank.
                ResetRevealedResources();

                if (isActiveAndEnabled)
                {
                    if (_view)
                    {
                        _view.Bank.InventoryChanged += OnInventoryChanged;
                    }
                    Refresh();
                }
            }
        }

        public void SetIngredientBiomeFilter(BiomeId biome, int maxVisibleIngredients = DefaultMaxVisibleIngredients)
        {
            // A biome that is not a gameplay biome after sanitizing clears the filter instead of
            // setting it.
            BiomeId sanitizedBiome = BiomeIdExtensions.Sanitize((byte)biome);
            if (!sanitizedBiome.IsGameplayBiome())
            {
                ClearIngredientBiomeFilter();
                return;
            }

            _ingredientBiomeFilter = sanitizedBiome;
            // Clamps the cap so at least one ingredient shows, e.g. 0 or -3 becomes 1.
            _maxVisibleIngredients = math.max(1, maxVisibleIngredients);
            _hasIngredientBiomeFilter = true;
            Refresh();
        }

        public void ClearIngredientBiomeFilter()
        {
            _ingredientBiomeFilter = BiomeId.None;
            _maxVisibleIngredients = DefaultMaxVisibleIngredients;
            _hasIngredientBiomeFilter = false;
            Refresh();
        }

        protected override void OnEnable()
        {
            if (_view)
            {
                _view.Bank.InventoryChanged += OnInventoryChanged;
            }

            PurchaseSkill.OnSkillPurchased += OnSkillPurchased;
            Refresh();
        }

        protected override void OnDisable()
        {
            if (_view)
            {
                _view.Bank.InventoryChanged -= OnInventoryChanged;
            }

            PurchaseSkill.OnSkillPurchased -= OnSkillPurchased;
        }

        private void OnInventoryChanged(ItemUnion item, ulong stacks)
        {
            // A rebuild is skipped when the item still has stacks and an active slot already shows
            // it; it is needed when an item appears or drops to zero, since that changes which
            // slots exist.
            if (stacks > 0 && IsDisplaying(item))
            {
                return;
            }

            Refresh();
        }

        private bool IsDisplaying(in ItemUnion item)
        {
            foreach (InventorySlotViewer slot in _resourceViews)
            {
                // Inactive slots count as not displaying, so a change to their item forces a
                // Refresh.
                if (slot && slot.gameObject.activeSelf && slot.DisplaysItem(item))
                {
                    return true;
                }
            }

            return false;
        }

        private void OnSkillPurchased(PurchaseSkill.Event purchaseEvent)
        {
            // No resource or a zero amount leaves nothing to show.
            if (!purchaseEvent.spentResource || purchaseEvent.spentAmount == 0)
            {
                return;
            }

            ItemUnion item = new ItemUnion(purchaseEvent.spentResource);
            foreach (InventorySlotViewer slot in _resourceViews)
            {
                // Only the first matching slot that is active in the hierarchy gets the feedback.
                if (slot && slot.gameObject.activeInHierarchy && slot.DisplaysItem(item))
                {
                    slot.ShowSpendFeedback(item, purchaseEvent.spentAmount);
                    return;
                }
            }
        }

        public void Refresh()
        {
            if (!_view)
            {
                _resourceViews.DisableAll();
                return;
            }

            // Without a filter, each stack with a non-zero count becomes a slot in bank order,
            // non-resource items included; with a filter, GetFilteredViews decides what is shown.
            InventorySlotHandle[] views = _filter.NullOrEmpty()
                                             ? _view.Bank.Where(so => so.stacks != 0)
                                                    .Select(so => new InventorySlotHandle(_view, so.obj))
                                                    .ToArray()
                                             : GetFilteredViews().ToArray();

            // An empty result disables every slot instead of calling SetViews with no handles.
            if (views.Length > 0)
            {
                _resourceViews.SetViews(views);
            }
            else
            {
                _resourceViews.DisableAll();
            }
        }

        private IEnumerable<InventorySlotHandle> GetFilteredViews()
        {
            // First pass marks each filtered non-ingredient resource found in the bank as
            // revealed, so it keeps its slot later even if its amount falls to zero.
            foreach (StackedObject<ItemUnion> stack in View.Bank)
            {
                if (!stack.obj.IsResource || stack.obj.resource.Type == ResourceType.Ingredient
                                          || !_filter.Contains(stack.obj.resource.Type))
                {
                    continue;
                }

                _revealedResources[stack.obj.resource.Type] = stack.obj.resource;
            }

            // Second pass walks _filter in order, so slot order follows the configured array, and
            // an Ingredient entry expands in place into ingredient slots.
            foreach (ResourceType type in _filter)
            {
                if (type == ResourceType.Ingredient)
                {
                    foreach (InventorySlotHandle ingredientView in GetIngredientViews())
                    {
                        yield return ingredientView;
                    }

                    continue;
                }

                // Unrevealed types are skipped, except Gold, which is looked up in the content
                // catalogue.
                if (!_revealedResources.TryGetValue(type, out Resource resource))
                {
                    if (type != ResourceType.Gold)
                    {
                        continue;
                    }

                    resource = FindResource(type);
                }

                if (!resource)
                {
                    continue;
                }

                // Caching here means Gold is looked up once and then served from the dictionary.
                _revealedResources[type] = resource;
                // With this flag set, a revealed type whose bank amount is zero or less gets no
                // slot.
                if (_showOnlyCollectedFilteredResources && View.Bank[resource] <= 0)
                {
                    continue;
                }

                yield return new InventorySlotHandle(View, resource);
            }
        }

        private IEnumerable<InventorySlotHandle> GetIngredientViews()
        {
            // Counts yielded ingredients only for the biome cap.
            int visibleIngredients = 0;
            foreach (StackedObject<ItemUnion> stack in View.Bank)
            {
                if (!stack.obj.IsResource
                    || stack.obj.resource.Type != ResourceType.Ingredient
                    || stack.stacks == 0
                    || _hasIngredientBiomeFilter && stack.obj.resource.Biome != _ingredientBiomeFilter)
                {
                    continue;
                }

                yield return new InventorySlotHandle(View, stack.obj.resource);

                // The check follows the yield, so with a cap of 4 the fourth matching ingredient
                // is still returned before the loop stops; without a biome filter there is no
                // limit.
                if (_hasIngredientBiomeFilter && ++visibleIngredients >= _maxVisibleIngredients)
                {
                    yield break;
                }
            }
        }

        private void ResetRevealedResources()
        {
            _revealedResources.Clear();
            // With no filter the cache is never read, so it stays empty.
            if (_filter.NullOrEmpty())
            {
                return;
            }

            ref readonly SaveData data = ref SaveDataHandler.Instance.data;
            foreach (ResourceType type in _filter)
            {
                // Ingredients are not cached; GetIngredientViews reads them from the bank on each
                // Refresh.
                if (type == ResourceType.Ingredient)
                {
                    continue;
                }

                Resource resource = FindResource(type);
                if (resource && data.IsResourceRevealed(resource))
                {
                    _revealedResources[type] = resource;
                }
            }
        }

        /// <summary>
        /// Scans every ContentLookup value on each call and returns the first Resource of the given
        /// type, or null when the lookup instance is missing or nothing matches.
        /// </summary>
        private static Resource FindResource(ResourceType type)
        {
            if (!ContentLookup.Instance)
            {
                return null;
            }

            return ContentLookup.Instance.Values.OfType<Resource>()
                                .FirstOrDefault(resource => resource.Type == type);
        }
    }
}
