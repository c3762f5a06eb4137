/*
 * Runs a phone app for registering strain samples, buying supplies and tracking shipments, drawn
 * as Unity UI inside the in-game phone. Tick is the driver: it checks the save session, keeps the
 * home-screen icon wired, follows open and close, sets a refresh flag every two seconds, and
 * re-renders once `_dirty` is set and no field is focused, no transaction is running and no drag
 * is active. Render destroys the scroll body and rebuilds it for the current `_page`. User actions
 * go through Run, Transaction or Bind, which drop the action when the save has changed, since
 * SynchronizeSave then resets all state. The cart lives in `_cart` and is always replaced from
 * SonPhoneRules snapshots, while QuantityView widgets are updated in place so quantity edits need
 * no full redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Phone;
using S1API.PhoneApp;
using S1API.UI;
using S1API.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static BrateVo.StrainPersistence;
using UI = BrateVo.SonPhoneUi;

namespace BrateVo
{
    /// <summary>
    /// All screen state lives in instance fields. SynchronizeSave resets them when a different save
    /// appears, and DisposeUi tears down both the widgets and the registrations with the phone and
    /// S1API.
    /// </summary>
    public sealed class SonPhoneApp : PhoneApp
    {
        /// <summary>
        /// Fixed order that drives both the Shop category buttons and the grouping on the
        /// registered-strains page.
        /// </summary>
        private static readonly StrainKind[] Categories =
            new StrainKind[] { StrainKind.Weed, StrainKind.Meth, StrainKind.Coca, StrainKind.Spores };
        /// <summary>
        /// Background tones for the second and third home shortcuts; the first uses UI.Cyan.
        /// </summary>
        private static readonly Color ShopTone = new Color(0.055f, 0.150f, 0.190f, 1f);
        private static readonly Color ProductTone = new Color(0.200f, 0.135f, 0.065f, 1f);
        /// <summary>
        /// The current value in `_page` picks the builder that Render calls, the header title in
        /// MemberChrome and the highlighted tab in Navigation.
        /// </summary>
        private enum Page
        { Home, Shop, Catalog, Strains, Cart, Receipt, Samples, Confirmation, Orders, Product }

        /// <summary>
        /// Holds the widgets for one item's quantity controls, so SetQuantity can change badge,
        /// price, field and button states without a full re-render. CartRow is set only for cart
        /// rows, and only those rows are destroyed by RemoveQuantityRow.
        /// </summary>
        private sealed class QuantityView
        {
            internal readonly Text Badge;
            internal readonly Text Price;
            internal readonly RectTransform CartRow;
            /// <summary>
            /// Input, Minus and Plus stay null on catalog and strains pages, where Quantity only
            /// builds an Add button, so every use checks for null.
            /// </summary>
            internal InputField Input;
            internal Button Minus;
            internal Button Plus;

            internal QuantityView(Text badge, Text price, RectTransform cartRow = null)
            {
                Badge = badge; Price = price; CartRow = cartRow;
            }
        }

        private GameObject _container;
        private HomeScreen _iconHome;
        private RectTransform _root;
        private RectTransform _body;
        private RectTransform _header;
        private RectTransform _registrationRoot;
        private RawImage _loginBackground;
        private Image _headerBackground;
        private InputField _loginUsername;
        private InputField _loginPassword;
        private Button _loginAction;
        private Text _loginError;
        /// <summary>
        /// The last viewport size, registration flag and member theme applied by UpdateViewport. A
        /// relayout happens only when one of them changes or when forced.
        /// </summary>
        private Vector2 _viewportSize;
        private bool _registrationLayout;
        private bool _memberTheme;
        /// <summary>
        /// Extra height the login error text needs beyond the standard feedback slot; UpdateStatus
        /// sets it and SonPhoneLayout.Measure uses it.
        /// </summary>
        private float _feedbackExtra;
        private ScrollRect _scroll;
        private Text _status;
        private Button _iconButton;
        /// <summary>
        /// Cart lines keyed by item id with ordinal comparison. The dictionary is rebuilt by
        /// ReplaceCart rather than edited line by line.
        /// </summary>
        private readonly Dictionary<string, SonCartLine> _cart =
            new Dictionary<string, SonCartLine>(StringComparer.Ordinal);
        /// <summary>
        /// Catalog items seen on any rendered page, keyed by item id. Cart, purchase confirmation
        /// and product details use it to resolve names, icons and prices.
        /// </summary>
        private readonly Dictionary<string, SonCatalogItem> _items =
            new Dictionary<string, SonCatalogItem>(StringComparer.Ordinal);
        /// <summary>
        /// Sample submissions queued on the Samples page until RequestPickup sends them all and
        /// clears the list.
        /// </summary>
        private readonly List<SonSubmission> _submissions = new List<SonSubmission>();
        /// <summary>
        /// Every input field built by the current render; TrackInput and ReleaseInput scan it, and
        /// Tick defers re-rendering while any of them is focused.
        /// </summary>
        private readonly List<InputField> _inputs = new List<InputField>();
        private SonPhoneInventory _inventory;
        /// <summary>
        /// The inventory reference of the chosen prototype. It is validated again on each Samples
        /// render and on submission, so it can be dropped when stale.
        /// </summary>
        private SonPhoneInventory.Reference _sample;
        /// <summary>
        /// Tracks which save is loaded and a generation number that Bind captures, so callbacks
        /// from an older generation are refused.
        /// </summary>
        private readonly SonPhoneSession _session = new SonPhoneSession();
        private string _sampleName = "";
        private string _propertyId = "";
        private bool _pickupConfirmation;
        private string _message = "";
        private string _inventorySignature = "";
        /// <summary>
        /// Text lines shown on the Confirmation page. Purchase or RequestPickup fill them before
        /// Go(Page.Confirmation).
        /// </summary>
        private string[] _confirmation = Array.Empty<string>();
        private SonPropertyChoice[] _deliveryProperties = Array.Empty<SonPropertyChoice>();
        private SonPaymentMode _payment = SonPaymentMode.BankAtPurchase;
        private StrainKind _category = StrainKind.Weed;
        private bool _allProducts;
        private Page _page = Page.Home;
        /// <summary>
        /// True while Transaction runs; Run, Transaction, RegistrationKeys and the Tick render all
        /// back off during that time.
        /// </summary>
        private bool _busy;
        private bool _subscribed;
        private bool _wasOpen;
        /// <summary>
        /// While `_typingOwned` is true this app has forced S1API's IsTyping flag on, and
        /// `_typingBefore` holds the value to restore on release.
        /// </summary>
        private bool _typingOwned;
        private bool _typingBefore;
        /// <summary>
        /// Set by service change events, navigation and actions. Render clears it; Tick only acts
        /// on it when input, transactions and drags allow.
        /// </summary>
        private bool _dirty = true;
        private bool _disposed;
        private bool _isError;
        /// <summary>
        /// When true the next Render scrolls to the top instead of restoring the previous scroll
        /// position; Go sets it for every page change.
        /// </summary>
        private bool _resetScroll = true;
        /// <summary>
        /// Unscaled-time deadlines for the two-second refresh, the half-second gap between
        /// transactions and the one-second icon search.
        /// </summary>
        private float _nextRefresh;
        private float _nextTransaction;
        private float _nextIconSearch;
        /// <summary>
        /// The QuantityView currently bound to each item id. Callbacks compare against it so that
        /// clicks from widgets replaced by a later render do nothing.
        /// </summary>
        private readonly Dictionary<string, QuantityView> _quantityViews =
            new Dictionary<string, QuantityView>(StringComparer.Ordinal);
        private Text _cartNavigation;
        private Text _cartTotal;
        private Text _emptyCart;
        private Button _cartNext;
        private RectTransform _navigation;
        private Button _headerCart;
        private Text _screenTitle;
        private Text _cartBadge;
        private Text _dashboardEta;
        /// <summary>
        /// The per-strain fee shown on the last Samples render. RequestPickup refuses to charge if
        /// the current fee no longer matches it.
        /// </summary>
        private long _quotedRegistrationFee;
        private string _productId = "";
        /// <summary>
        /// The page Back returns to from Product, which also decides which bottom tab is
        /// highlighted.
        /// </summary>
        private Page _productReturn = Page.Catalog;
        internal RectTransform Root => _root;

        protected override string AppName => "StrainONator";
        protected override string AppTitle => "Strain-O-Nator";
        protected override string IconLabel => "SON";
        protected override string IconFileName => "Strain-o-nator/assets/Textures/SON-App-Icon.png";
        protected override Sprite IconSprite => UI.Icon;
        protected override EOrientation Orientation => EOrientation.Vertical;

        /// <summary>
        /// Registers with the runtime, which presumably calls Tick and DisposeUi from outside, and
        /// hooks service change events before any UI exists.
        /// </summary>
        protected override void OnCreated()
        {
            base.OnCreated();
            SonPhoneAppRuntime.Attach(this);
            Subscribe();
        }

        /// <summary>
        /// Guarded by `_subscribed` so repeated calls from Tick and OnCreatedUI never add the
        /// handler twice.
        /// </summary>
        private void Subscribe()
        {
            if (_subscribed) return;
            SonService.Changed += Changed;
            _subscribed = true;
        }

        private void Changed() => _dirty = true;

        /// <summary>
        /// Passes the current save, or null when the service is not ready, to `_session.Observe`.
        /// On true it resets all cart, sample, page and login state, releases input and
        /// re-subscribes with exactly one handler. It returns true so callers such as Run and Bind
        /// skip their pending action, which belonged to the previous save.
        /// </summary>
        private bool SynchronizeSave()
        {
            if (!_session.Observe(SonService.Ready ? SonService.Save : null)) return false;
            ReleaseInput();
            ForgetLogin();
            ForgetQuantityUi();
            ForgetProduct();
            _cart.Clear(); _items.Clear(); _submissions.Clear(); _inputs.Clear();
            _sample = null; _sampleName = ""; _propertyId = ""; _message = "";
            _inventorySignature = ""; _confirmation = Array.Empty<string>();
            _pickupConfirmation = false; _payment = SonPaymentMode.BankAtPurchase;
            _category = StrainKind.Weed; _allProducts = false; _page = Page.Home;
            _deliveryProperties = Array.Empty<SonPropertyChoice>();
            _quotedRegistrationFee = 0;
            _nextRefresh = 0; _nextTransaction = 0; _dirty = true;
            _resetScroll = true; _wasOpen = false; _isError = false;
            // Removing before Subscribe makes sure the handler is present once even if
            // `_subscribed` disagreed with the real event list.
            SonService.Changed -= Changed;
            _subscribed = false;
            Subscribe();
            return true;
        }

        /// <summary>
        /// Wraps a UI callback with the session generation at the time of wrapping. When it fires,
        /// it does nothing if the app is disposed, the save just changed, or the session no longer
        /// accepts that generation. Exceptions are sent to Error instead of escaping into Unity's
        /// event system.
        /// </summary>
        internal Action Bind(Action action)
        {
            int generation = _session.Generation;
            return () =>
            {
                try
                {
                    // SynchronizeSave runs before Accepts, so a save change resets state and stops
                    // the call even when the generation check alone would pass.
                    if (_disposed || SynchronizeSave() || !_session.Accepts(generation)) return;
                    action();
                }
                catch (Exception e)
                { Error(e.Message); }
            };
        }

        /// <summary>
        /// Generic form of Bind for callbacks that carry a value, such as event data, toggle state
        /// or edited text, with the same guards.
        /// </summary>
        internal Action<T> Bind<T>(Action<T> action)
        {
            int generation = _session.Generation;
            return value =>
            {
                try
                {
                    if (_disposed || SynchronizeSave() || !_session.Accepts(generation)) return;
                    action(value);
                }
                catch (Exception e)
                { Error(e.Message); }
            };
        }

        /// <summary>
        /// Builds the fixed skeleton: a clipped root with login artwork, a header bar with back,
        /// title, cart and close, a bottom navigation row, the scrolling body and a status line.
        /// UpdateViewport then sizes it and Render fills the body. Any failure is reported on
        /// screen, not thrown.
        /// </summary>
        protected override void OnCreatedUI(GameObject container)
        {
            try
            {
                _disposed = false;
                SynchronizeSave(); _container = container;
                _root = UI.Panel("SON", container.transform, UI.Background);

                // The root is centred with a centred pivot because UpdateViewport later gives it
                // the reference width and a scale to fit the container.
                _root.anchorMin = new Vector2(.5f, .5f);
                _root.anchorMax = _root.anchorMin;
                _root.pivot = new Vector2(.5f, .5f);
                _root.anchoredPosition = Vector2.zero;
                // The Mask clips scrolled content and artwork to the root panel while still
                // drawing the panel's own background.
                _root.gameObject.AddComponent<Mask>().showMaskGraphic = true;
                RectTransform artwork = UI.Rect("SON_LoginArtwork", _root);
                UI.Stretch(artwork, 0, 0, 0, 0);
                _loginBackground = artwork.gameObject.AddComponent<RawImage>();
                // Artwork must not catch clicks, or the login fields drawn over it would stop
                // receiving input.
                _loginBackground.raycastTarget = false;

                RectTransform headerBackground = UI.Panel("SON_Header", _root, UI.HeaderSurface);
                _headerBackground = headerBackground.GetComponent<Image>();
                headerBackground.anchorMin = new Vector2(0, 1);
                headerBackground.anchorMax = Vector2.one;
                // The header background extends SonPhoneLayout.Header units down from the top
                // edge, matching the top inset UpdateViewport gives the scroll view.
                headerBackground.offsetMin = new Vector2(0, -SonPhoneLayout.Header);
                headerBackground.offsetMax = Vector2.zero;

                _header = UI.Row(_root, 48f, 5);
                _header.anchorMin = new Vector2(0, 1);
                _header.anchorMax = Vector2.one;
                _header.pivot = new Vector2(.5f, 1);
                _header.offsetMin = new Vector2(12f, -56f);
                _header.offsetMax = new Vector2(-12f, -8f);
                SymbolAction(_header, SonPhoneSymbol.Back, ModText.T("Back"), () => Run(Back));
                _screenTitle = UI.Label(_header, "SON", 20, UI.Ink, TextAnchor.MiddleLeft);
                _screenTitle.fontStyle = FontStyle.Bold; UI.Size(_screenTitle, 40f, flex: 1);
                // The header cart button keeps its own reference because UpdateViewport hides it
                // during registration, and `_cartBadge` is a child label that MemberChrome
                // updates.
                Button headerCart = SymbolAction(_header, SonPhoneSymbol.Cart, ModText.T("Cart"), () => Run(() => Go(Page.Cart)), 40f);
                _headerCart = headerCart;
                _cartBadge = UI.Label(headerCart.transform, "0", 12, UI.Green, TextAnchor.UpperRight);
                UI.Stretch(_cartBadge.rectTransform, 19f, 19f, 0f, 0f);
                SymbolAction(_header, SonPhoneSymbol.Close, ModText.T("Close"), () => Run(CloseApp));

                _navigation = UI.Row(_root, 60f, 0);
                _navigation.name = "SON_BottomNavigation";
                _navigation.anchorMin = Vector2.zero; _navigation.anchorMax = new Vector2(1, 0);
                _navigation.pivot = new Vector2(.5f, 0);
                // The navigation row takes the bottom 62 units; the status line sits just above
                // it, from 66 to 100.
                _navigation.offsetMin = Vector2.zero; _navigation.offsetMax = new Vector2(0, 62f);

                _body = UIFactory.ScrollableVerticalList("SON_Scroll", _root, out _scroll);
                // The scroll view is moved onto the root's layer so it renders and takes input
                // with the rest of the phone UI.
                UI.SetLayer(_scroll.transform, _root.gameObject.layer);
                _scroll.movementType = ScrollRect.MovementType.Clamped;
                _scroll.scrollSensitivity = 26f;
                _body.sizeDelta = Vector2.zero;
                VerticalLayoutGroup layout = _body.GetComponent<VerticalLayoutGroup>();
                layout.childControlWidth = true; layout.childForceExpandWidth = true;
                layout.spacing = 8f; layout.padding = new RectOffset(12, 12, 10, 16);

                _status = UI.Label(_root, "", 12, UI.Muted, TextAnchor.MiddleLeft);
                _status.rectTransform.anchorMin = Vector2.zero;
                _status.rectTransform.anchorMax = new Vector2(1, 0);
                _status.rectTransform.pivot = new Vector2(.5f, 0);
                _status.rectTransform.offsetMin = new Vector2(16, 66f);
                _status.rectTransform.offsetMax = new Vector2(-16f, 100f);
                // Moving the header to the last sibling draws it above the scroll view and artwork
                // built after it.
                _header.SetAsLastSibling();

                UpdateViewport(true);
                Subscribe(); _dirty = true; Render();
            }
            catch (Exception e)
            {
                Error(ModText.T("SON screen could not open: ") + e.Message);
                // If the failure came before the status label existed, a large pink label on the
                // root, or on the container when there is no root, shows the message instead.
                if (_status == null)
                    UI.Label(_root != null ? _root : container.transform, _message, 18,
                        UI.Pink, TextAnchor.MiddleLeft).rectTransform.Stretch(18, 18, 18, 18);
            }
        }

        /// <summary>
        /// Per-frame update, expected to be called from outside. The order matters: save sync and
        /// subscription first, then icon upkeep, rebuilding the UI if it was lost, and open-state
        /// handling. Layout, keys, typing state and status follow, then the timed refresh, a render
        /// when allowed, and tooltips last.
        /// </summary>
        internal void Tick()
        {
            if (_disposed) return;
            SynchronizeSave(); Subscribe(); UpdateIcon();
            // Recreates the UI when the root is gone but the container is still known, for example
            // after a failed OnCreatedUI.
            if (_root == null && _container != null) OnCreatedUI(_container);
            bool open = IsOpen();
            // When the save is not ready or the phone app is not installed, an open app is closed
            // and input released so nothing stays selected or in typing mode.
            if (!SonService.Ready || !SonService.PhoneInstalled)
            {
                if (open) { ReleaseInput(); CloseApp(); }
                _wasOpen = false;
                return;
            }
            if (!open)
            {
                // Runs once on the frame the app is seen closed, restoring IsTyping and clearing
                // selection left by this app.
                if (_wasOpen) ReleaseInput();
                _wasOpen = false;
                return;
            }
            // On opening, a fresh render is forced and any old message cleared, so earlier results
            // do not show on a new visit.
            if (!_wasOpen) { _dirty = true; _message = ""; }
            _wasOpen = true;

            UpdateViewport();
            RegistrationKeys(); TrackInput(); UpdateStatus();
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 2f;
                if (_page == Page.Samples &&
                    SonPhoneInventory.Signature(SonPhoneInventory.Entries()) != _inventorySignature)
                    _dirty = true;
                RefreshDeliveryProperties();
                // The Home shipment summary is refreshed in place rather than by a full render.
                if (_dashboardEta != null && _page == Page.Home)
                    _dashboardEta.text = DashboardSummary();
                if (_page == Page.Orders) _dirty = true;   // shipments progress in game time
            }
            // Rendering waits while a transaction runs, while a field is focused (destroying it
            // would lose the typed text) and while an inventory drag is active.
            if (_dirty && !_busy &&
                !_inputs.Any(f => f != null && f.isFocused) &&
                _inventory?.Dragging != true) Render();
            if (_root != null) SonPhoneTooltip.Tick(_root);
        }

        /// <summary>
        /// Fits the root into the container. It ignores non-finite or sub-pixel sizes, skips work
        /// unless size, registration mode or member theme changed (or force is set), then sets
        /// size, scale, scroll insets, padding, visible chrome and the cropped login artwork. Size
        /// counts as unchanged when the squared difference is below 0.01, so a 0.05-unit jitter on
        /// one axis (0.0025) does not relayout.
        /// </summary>
        private void UpdateViewport(bool force = false)
        {
            if (_root == null || _container == null || _scroll == null || _body == null) return;
            Vector2 viewport = _container.GetComponent<RectTransform>().rect.size;
            if (!float.IsFinite(viewport.x) || !float.IsFinite(viewport.y) ||
                viewport.x < 1f || viewport.y < 1f) return;
            bool registration = SonService.Ready && SonService.PhoneInstalled && !SonService.Unlocked;
            bool memberTheme = SonPhoneUi.RegisteredTheme;
            if (!force && (viewport - _viewportSize).sqrMagnitude < .01f &&
                registration == _registrationLayout && memberTheme == _memberTheme) return;
            _viewportSize = viewport; _registrationLayout = registration;
            _memberTheme = memberTheme;
            _root.GetComponent<Image>().color = UI.Background;
            if (_headerBackground != null) _headerBackground.color = UI.HeaderSurface;
            if (_header != null) SonPhoneUi.StyleHeader(_header);
            SonPhoneLayout.Frame frame = SonPhoneLayout.Measure(
                viewport.x, viewport.y, registration, _feedbackExtra);
            // Width stays at the reference width and only the height varies; frame.Scale maps this
            // logical space onto the real container.
            _root.sizeDelta = new Vector2(SonPhoneLayout.ReferenceWidth, frame.Height);
            _root.localScale = new Vector3(frame.Scale, frame.Scale, 1f);
            _scroll.GetComponent<RectTransform>().Stretch(0, frame.BodyBottom, 0, SonPhoneLayout.Header);
            VerticalLayoutGroup layout = _body.GetComponent<VerticalLayoutGroup>();
            // The registration form sets its own gaps, so spacing is zero and the top padding
            // comes from frame.FormTop to place the form below the artwork.
            layout.spacing = registration ? 0f : 8f;
            layout.padding = registration ?
                new RectOffset(24, 24, (int)frame.FormTop, 16) : new RectOffset(16, 16, 14, 16);
            if (_status != null) _status.gameObject.SetActive(!registration);
            if (_navigation != null) _navigation.gameObject.SetActive(!registration);
            if (_headerCart != null) _headerCart.gameObject.SetActive(!registration);
            if (registration && _screenTitle != null) _screenTitle.text = "SON";
            if (_loginBackground != null)
            {
                _loginBackground.gameObject.SetActive(registration);
                if (registration)
                {
                    Texture2D texture = UI.LoginBackground;
                    _loginBackground.texture = texture;
                    // Cover gives a UV sub-rectangle that fills the frame without stretching; the
                    // crop depends on frame height, so it is recomputed on each relayout.
                    SonPhoneLayout.Crop crop = SonPhoneLayout.Cover(
                        texture.width, texture.height, SonPhoneLayout.ReferenceWidth, frame.Height);
                    _loginBackground.uvRect = new Rect(crop.X, crop.Y, crop.Width, crop.Height);
                }
            }
            LayoutRebuilder.MarkLayoutForRebuild(_body);
        }

        /// <summary>
        /// Finds this app's button on the phone home screen by its object name and takes over its
        /// click handler. Search restarts when the HomeScreen instance changes and runs at most
        /// once per second until a button is found. Each call then sets visibility and
        /// interactivity from SonPhoneRules.IconVisible.
        /// </summary>
        private void UpdateIcon()
        {
            HomeScreen home = PlayerSingleton<HomeScreen>.Instance;
            if (_iconHome != home) { _iconHome = home; _iconButton = null; _nextIconSearch = 0; }
            if (_iconButton == null && Time.unscaledTime >= _nextIconSearch)
            {
                _nextIconSearch = Time.unscaledTime + 1f;
                if (home != null)
                {
                    // The registered icon list is searched first; failing that, all child buttons
                    // including inactive ones, since the icon may be hidden at that moment.
                    _iconButton = home.appIcons?.ToArray()
                        .FirstOrDefault(b => b != null && b.gameObject.name == AppName) ??
                        home.GetComponentsInChildren<Button>(true)
                            .FirstOrDefault(b => b.gameObject.name == AppName);
                    if (_iconButton != null)
                    {
                        // Existing listeners are removed so that only this handler, which checks
                        // readiness before OpenApp, runs on click.
                        _iconButton.onClick.RemoveAllListeners();
                        EventHelper.AddListener(() =>
                        {
                            try
                            {
                                if (_disposed) return;
                                SynchronizeSave();
                                if (!SonPhoneRules.IconVisible(SonService.Ready, SonService.PhoneInstalled, _disposed)) return;
                                // Tick runs right after OpenApp so the first frame already has
                                // open state, layout and a render, without waiting for the next
                                // external Tick.
                                OpenApp(); Tick();
                            }
                            catch (Exception e) { Error(e.Message); }
                        }, _iconButton.onClick);
                    }
                }
            }
            if (_iconButton != null)
            {
                bool visible = SonPhoneRules.IconVisible(SonService.Ready, SonService.PhoneInstalled, _disposed);
                if (_iconButton.gameObject.activeSelf != visible) _iconButton.gameObject.SetActive(visible);
                _iconButton.interactable = visible;
            }
        }

        /// <summary>
        /// Lends IsTyping while any tracked field is focused: the prior value is stored on the
        /// first focused frame and restored on the first frame with none focused. Game keys stay
        /// off while typing, and any other owner's setting is left as it was.
        /// </summary>
        private void TrackInput()
        {
            bool focused = _inputs.Any(f => f != null && f.isFocused);
            if (focused && !_typingOwned)
            {
                _typingBefore = S1API.Input.Controls.IsTyping;
                _typingOwned = true;
                S1API.Input.Controls.IsTyping = true;
            }
            else if (!focused && _typingOwned)
            {
                S1API.Input.Controls.IsTyping = _typingBefore;
                _typingOwned = false;
            }
        }

        /// <summary>
        /// Adds a field to `_inputs` and hooks its Select event so IsTyping turns on the moment it
        /// is selected, before the next TrackInput check. The handler goes through Bind, so a field
        /// from an older generation does nothing.
        /// </summary>
        private void TrackField(InputField field)
        {
            _inputs.Add(field);
            var events = UI.Events(field.gameObject);
            var entry = new EventTrigger.Entry { eventID = EventTriggerType.Select };
            EventHelper.AddListener<BaseEventData>(Bind<BaseEventData>(_ =>
            {
                if (!_typingOwned)
                {
                    _typingBefore = S1API.Input.Controls.IsTyping;
                    _typingOwned = true;
                }
                S1API.Input.Controls.IsTyping = true;
            }), entry.callback);
            events.triggers.Add(entry);
        }

        /// <summary>
        /// Ends every input interaction: disposes the sample drag helper, deactivates focused
        /// fields, clears a selection inside this app and restores IsTyping. Each step runs in
        /// Cleanup so one failure still lets the rest run. A selection outside this app's root is
        /// left alone.
        /// </summary>
        private void ReleaseInput()
        {
            SonPhoneInventory inventory = _inventory; _inventory = null;
            Cleanup("sample drag", () => inventory?.Dispose());
            foreach (InputField input in _inputs.ToArray())
                Cleanup("input field", () =>
                {
                    if (input != null && input.isFocused) input.DeactivateInputField();
                });
            Cleanup("selection", () =>
            {
                EventSystem system = EventSystem.current;
                if (system != null && system.currentSelectedGameObject != null && _root != null &&
                    system.currentSelectedGameObject.transform.IsChildOf(_root)) system.SetSelectedGameObject(null);
            });
            if (_typingOwned)
            {
                _typingOwned = false;
                // `_typingOwned` is cleared before restoring so a throwing restore cannot leave
                // the flag claiming ownership.
                Cleanup("typing state", () => S1API.Input.Controls.IsTyping = _typingBefore);
            }
        }

        /// <summary>
        /// Runs one teardown step and logs a warning on failure instead of throwing, so callers can
        /// keep going through the remaining steps.
        /// </summary>
        private static void Cleanup(string step, Action action)
        {
            try { action(); }
            catch (Exception e) { BrateVoMod.Log?.Warning("SON cleanup " + step + ": " + e.Message); }
        }

        /// <summary>
        /// Rebuilds the body for the current state. Before registration it builds the form once and
        /// afterwards only relayouts, so typed text survives. Otherwise it keeps the scroll
        /// position, tears down widgets and per-render references, runs the page builder, and on
        /// failure shows the error with a Retry button. It then restores or resets scroll and
        /// refreshes status.
        /// </summary>
        private void Render()
        {
            if (_body == null) return;
            if (_registrationRoot != null && _loginAction != null &&
                SonService.Ready && SonService.PhoneInstalled && !SonService.Unlocked)
            {
                _dirty = false;
                UpdateViewport(true);
                UpdateStatus();
                return;
            }
            // The normalized position is read before children are destroyed, while it still
            // describes the old content.
            float position = _scroll != null ? _scroll.verticalNormalizedPosition : 1;
            // Order matters: input is released and references cleared before DestroyChildren, so
            // no callback or field reference points at a destroyed widget.
            ReleaseInput(); _inputs.Clear(); ForgetLogin(); ForgetQuantityUi();
            _dashboardEta = null;
            UI.DestroyChildren(_body); _dirty = false;
            try
            {
                if (!SonService.Ready) UI.Line(_body, ModText.T("Waiting for your save..."), 38f, 18);
                else if (!SonService.PhoneInstalled) UI.Line(_body, ModText.T("SON is not installed."), 38f, 18);
                else if (!SonService.Unlocked) Registration();
                else
                {
                    Navigation();
                    switch (_page)
                    {
                        case Page.Home: Home(); break;
                        case Page.Shop: Shop(); break;
                        case Page.Catalog: Catalog(); break;
                        case Page.Strains: RegisteredStrains(); break;
                        case Page.Cart: Cart(false); break;
                        case Page.Receipt: Cart(true); break;
                        case Page.Samples: Samples(); break;
                        case Page.Orders: Orders(); break;
                        case Page.Confirmation: Confirmation(); break;
                        case Page.Product: ProductDetails(); break;
                    }
                }
            }
            catch (Exception e)
            {
                Error(e.Message);
                UI.Button(_body, ModText.T("Retry"), () => Run(() => _dirty = true));
            }
            UpdateViewport(true);
            // Header title and cart badge are only valid for registered members; the registration
            // path sets the title to the app name in UpdateViewport.
            if (SonService.Unlocked) MemberChrome();
            // Layout is rebuilt at once so the scroll position restored below applies to the new
            // content height, not the old one.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_body);
            // With text clipping disabled, InputField sizes its caret child from the
            // still-stale text rect until Unity runs layout. Refresh that geometry
            // in the same synchronous render so a recognized initial character
            // cannot briefly leave the caret stretched across the 36px field row.
            foreach (QuantityView view in _quantityViews.Values)
                view.Input?.ForceLabelUpdate();
            if (_scroll != null)
                _scroll.verticalNormalizedPosition = _resetScroll ? 1f : position;
            _resetScroll = false;
            UpdateStatus();
        }

        /// <summary>
        /// Rebuilds the four bottom tabs on each member render. A tab is active for its own page
        /// and the pages below it: Home also covers Confirmation and Orders, and Product counts
        /// under Shop or Products depending on `_productReturn`.
        /// </summary>
        private void Navigation()
        {
            if (_navigation == null) return;
            UI.DestroyChildren(_navigation);
            BottomTab(ModText.T("Home"), SonPhoneSymbol.Home, Page.Home,
                _page is Page.Home or Page.Confirmation or Page.Orders);
            BottomTab(ModText.T("Shop"), SonPhoneSymbol.Shop, Page.Shop,
                _page is Page.Shop or Page.Catalog or Page.Cart or Page.Receipt ||
                (_page == Page.Product && _productReturn == Page.Catalog));
            BottomTab(ModText.T("Register"), SonPhoneSymbol.Flask, Page.Samples, _page == Page.Samples);
            BottomTab(ModText.T("Products"), SonPhoneSymbol.Products, Page.Strains,
                _page == Page.Strains || (_page == Page.Product && _productReturn == Page.Strains));
        }

        /// <summary>
        /// Builds the first-run account form as one fixed-height column: brand, headings, username
        /// (prefilled with the save name), password, an error line, the submit button and a notice.
        /// Explicit navigation links username to password to the button. `_registrationRoot` and
        /// `_loginAction` being set is what makes Render keep the form instead of rebuilding it.
        /// </summary>
        private void Registration()
        {
            RectTransform block = UI.Column(_body, 0f);
            block.name = "SON_LocalRegistration";
            _registrationRoot = block;
            UI.Size(block, SonPhoneLayout.RegistrationHeight);
            RectTransform brand = UI.Row(block, SonPhoneLayout.Brand, 0f);
            brand.GetComponent<HorizontalLayoutGroup>().childAlignment =
                TextAnchor.MiddleCenter;
            UI.Picture(brand, UI.Icon, SonPhoneLayout.Brand);
            Text logo = UI.Line(block, "Strain-O-Nator", SonPhoneLayout.Wordmark, 20, Color.white);
            logo.alignment = TextAnchor.MiddleCenter;
            logo.fontStyle = FontStyle.Bold;
            UI.Line(block, ModText.T("GENETICS NETWORK"), SonPhoneLayout.Kicker, 12, Color.white).alignment =
                TextAnchor.MiddleCenter;
            UI.Space(block, SonPhoneLayout.IntroGap);
            UI.Line(block, ModText.T("Create your account"), SonPhoneLayout.Heading, 21, Color.white);
            UI.Line(block, ModText.T("Username"), SonPhoneLayout.FieldLabel, 14, Color.white);
            _loginUsername = UI.Input(block, SonService.SaveName, _ => ClearLoginError(), 160, false, false);
            _loginUsername.name = "SON_LoginUsername";
            UI.Size(_loginUsername, SonPhoneLayout.Field);
            TrackField(_loginUsername);
            UI.Space(block, SonPhoneLayout.FieldGap);
            UI.Line(block, ModText.T("Password"), SonPhoneLayout.FieldLabel, 14, Color.white);
            _loginPassword = UI.Input(block, "00000000", _ => ClearLoginError(), 64, false, true);
            _loginPassword.name = "SON_LoginPassword";
            UI.Size(_loginPassword, SonPhoneLayout.Field);
            TrackField(_loginPassword);
            _loginError = UI.Line(block, "", SonPhoneLayout.Feedback, 14, new Color(1f, .45f, .42f, 1f));
            // Best-fit is off so long errors wrap and grow the line through `_feedbackExtra` in
            // UpdateStatus instead of shrinking the font.
            _loginError.resizeTextForBestFit = false;
            _loginAction = UI.Button(block, ModText.T("Register & continue"),
                SubmitRegistration, color: UI.Cyan, height: SonPhoneLayout.Primary);
            UI.Space(block, SonPhoneLayout.NoticeGap);
            UI.Line(block, ModText.T("PRIVATE MEMBER ACCESS"), SonPhoneLayout.Notice, 12, Color.white).alignment = TextAnchor.MiddleCenter;
            Navigation username = _loginUsername.navigation;
            username.mode = UnityEngine.UI.Navigation.Mode.Explicit;
            username.selectOnDown = _loginPassword;
            _loginUsername.navigation = username;
            Navigation password = _loginPassword.navigation;
            password.mode = UnityEngine.UI.Navigation.Mode.Explicit;
            password.selectOnUp = _loginUsername;
            password.selectOnDown = _loginAction;
            _loginPassword.navigation = password;
        }

        /// <summary>
        /// Checks the username locally first, and on failure shows the error and refocuses the
        /// username without a transaction. Otherwise Register runs inside Transaction; if the
        /// service is still locked afterwards its status, or a default, is thrown and becomes the
        /// shown error. The button is disabled during the attempt and enabled again afterwards.
        /// </summary>
        private void SubmitRegistration()
        {
            if (_loginUsername == null || _loginPassword == null || !IsOpen()) return;
            string validationError = SonPhoneLayout.RegistrationError(_loginUsername.text);
            // An empty string from RegistrationError means the name passed; any other text is the
            // message to show.
            if (validationError.Length > 0)
            {
                _message = validationError; _isError = true;
                UpdateStatus();
                FocusLogin(_loginUsername);
                return;
            }
            Transaction(() =>
            {
                if (_loginAction != null) _loginAction.interactable = false;
                SonService.Register();
                if (!SonService.Unlocked)
                    throw new InvalidOperationException(
                        SonService.Status ?? ModText.T("Registration is not complete."));
                ForgetLogin(); _message = ModText.T("Registered", "Account"); Go(Page.Home);
            });
            if (_loginAction != null) _loginAction.interactable = true;
            UpdateStatus();
        }

        /// <summary>
        /// Edits clear only an error message, so a non-error message stays while the user types.
        /// </summary>
        private void ClearLoginError()
        {
            if (!_isError) return;
            _message = "";
            _isError = false;
            UpdateStatus();
        }

        /// <summary>
        /// Texts are cleared without notification so ClearLoginError is not triggered, then every
        /// form reference goes. Render therefore builds a fresh form next time, and UpdateStatus
        /// stops treating the login error line as live.
        /// </summary>
        private void ForgetLogin()
        {
            if (_loginPassword != null) _loginPassword.SetTextWithoutNotify("");
            if (_loginUsername != null) _loginUsername.SetTextWithoutNotify("");
            _loginPassword = null; _loginUsername = null; _loginError = null;
            _loginAction = null; _registrationRoot = null; _feedbackExtra = 0;
        }

        /// <summary>
        /// Selects and activates a login field, then scrolls just enough to show it. Canvases are
        /// updated first so bounds reflect the current layout. Position is the distance scrolled
        /// from the top in body units: with a body 800 tall and a viewport 500 tall the range is
        /// 300, and a normalized value of 0.75 means 75 units scrolled. SonPhoneLayout.Reveal turns
        /// the field's top and bottom into a new normalized value.
        /// </summary>
        private void FocusLogin(InputField field)
        {
            EventSystem.current?.SetSelectedGameObject(field.gameObject);
            field.ActivateInputField();
            if (_body == null || _scroll == null) return;
            Canvas.ForceUpdateCanvases();
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                _body, field.transform);
            float range = _body.rect.height - _scroll.viewport.rect.height;
            // A range of zero or less means the whole form fits, so no scroll is needed.
            if (range <= 0f) return;
            float rowTop = -bounds.max.y;
            float rowBottom = -bounds.min.y;
            float position = (1f - _scroll.verticalNormalizedPosition) * range;
            _scroll.verticalNormalizedPosition = SonPhoneLayout.Reveal(
                position, rowTop, rowBottom, _scroll.viewport.rect.height,
                _body.rect.height);
        }

        /// <summary>
        /// Keyboard handling for the registration form, active only while one of its fields or its
        /// button is selected and no transaction runs. Tab steps username → password → button →
        /// username, and Shift+Tab reverses that. Enter moves from username to password and submits
        /// from password.
        /// </summary>
        private void RegistrationKeys()
        {
            if (_loginUsername == null || _loginPassword == null || _loginAction == null ||
                _busy) return;
            GameObject selected = EventSystem.current?.currentSelectedGameObject;
            bool username = _loginUsername.isFocused ||
                            selected == _loginUsername.gameObject;
            bool password = _loginPassword.isFocused ||
                            selected == _loginPassword.gameObject;
            if (!username && !password && selected != _loginAction.gameObject) return;
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                bool reverse = Input.GetKey(KeyCode.LeftShift) ||
                               Input.GetKey(KeyCode.RightShift);
                if ((username && !reverse) ||
                    (selected == _loginAction.gameObject && reverse))
                    FocusLogin(_loginPassword);
                else if ((password && reverse) || selected == _loginAction.gameObject)
                    FocusLogin(_loginUsername);
                else
                {
                    // This branch covers Tab from the password field and Shift+Tab from the
                    // username field. Both land on the button, which is at the bottom of the form,
                    // so the view scrolls fully down.
                    ReleaseInput();
                    EventSystem.current?.SetSelectedGameObject(_loginAction.gameObject);
                    if (_scroll != null) _scroll.verticalNormalizedPosition = 0f;
                }
            }
            else if (Input.GetKeyDown(KeyCode.Return) ||
                     Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                if (username) FocusLogin(_loginPassword);
                else if (password) SubmitRegistration();
            }
        }

        /// <summary>
        /// Shop landing page: buttons for all products and registered strains, then one card per
        /// category. Each card shows a name, supply count, icon and chevron. Supplies fetched for
        /// the counts also go into `_items`, so names and icons resolve later from the cart.
        /// </summary>
        private void Shop()
        {
            UI.Line(_body, ModText.T("Stations & Supplies"), 36f, 23);
            UI.Button(_body, ModText.T("All Products"), () => Run(() =>
            {
                _allProducts = true; Go(Page.Catalog);
            }), height: 44f);
            UI.Button(_body, ModText.T("Registered Strains"), () => Run(() => Go(Page.Strains)),
                color: UI.Cyan, height: 44f);
            UI.Line(_body, ModText.T("CATEGORIES"), 28f, 13, UI.Muted);
            foreach (StrainKind category in Categories)
            {
                SonCatalogItem[] items = SonService.Supplies(category);
                foreach (SonCatalogItem item in items) _items[item.ItemId] = item;
                Button button = UI.Button(_body, CategoryName(category),
                    () => Run(() =>
                    {
                        _category = category;
                        _allProducts = false;
                        Go(Page.Catalog);
                    }), height: 70f);
                // The button's own label is moved right of the 48-unit icon at left 14 and above
                // the supply-count line.
                button.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                button.GetComponentInChildren<Text>().rectTransform
                    .Stretch(left: 80f, bottom: 23f, right: 32f, top: 8f);
                UI.Label(button.transform, items.Length + ModText.T(" supplies"), 13, UI.Muted,
                    TextAnchor.MiddleLeft).rectTransform
                    .Stretch(left: 80f, bottom: 8f, right: 32f, top: 39f);

                Image icon = UI.Picture(button.transform, CategoryIcon(category, items), 48f);
                icon.rectTransform.anchorMin = new Vector2(0, .5f);
                icon.rectTransform.anchorMax = icon.rectTransform.anchorMin;
                icon.rectTransform.pivot = new Vector2(0, .5f);
                icon.rectTransform.sizeDelta = new Vector2(48f, 48f);
                icon.rectTransform.anchoredPosition = new Vector2(14f, 0);

                Image chevron = Symbol(button.transform, SonPhoneSymbol.Chevron, 18f, UI.Muted);
                chevron.rectTransform.anchorMin = new Vector2(1, .5f);
                chevron.rectTransform.anchorMax = chevron.rectTransform.anchorMin;
                chevron.rectTransform.sizeDelta = new Vector2(18f, 18f);
                chevron.rectTransform.anchoredPosition = new Vector2(-18f, 0);
            }
        }

        /// <summary>
        /// Picks a category icon from a fixed registry item id per category. For spores it falls
        /// back to the spore syringe, then to the first catalog item with an icon. It returns null
        /// when all of these fail.
        /// </summary>
        private static Sprite CategoryIcon(StrainKind category, SonCatalogItem[] catalog)
        {
            string id = category switch
            {
                StrainKind.Weed => "ogkush",
                StrainKind.Meth => "meth",
                StrainKind.Coca => "cocaine",
                StrainKind.Spores => "shrooms",
                _ => "shrooms"
            };
            ItemDefinition item = Registry.ItemExists(id) ? Registry.GetItem(id) : null;
            if (item == null && category == StrainKind.Spores && Registry.ItemExists("sporesyringe"))
                item = Registry.GetItem("sporesyringe");
            Sprite icon = item?.Icon;
            if (icon == null)
            {
                SonCatalogItem available = catalog.FirstOrDefault(i => i.Icon != null);
                if (available == null) return null;
                icon = available.Icon;
            }
            return icon;
        }

        /// <summary>
        /// Lists either every product or one category's supplies, depending on `_allProducts`,
        /// followed by the View Cart button.
        /// </summary>
        private void Catalog()
        {
            UI.Line(_body, _allProducts ? ModText.T("All Products") : CategoryName(_category));
            SonCatalogItem[] catalog = _allProducts ? SonService.AllProducts() :
                SonService.Supplies(_category);
            if (catalog.Length == 0) UI.Line(_body, ModText.T("No products available."), 40f, 17, UI.Muted);
            CatalogRows(catalog);
            CatalogNext();
        }

        /// <summary>
        /// Shows only registered-strain catalog items, grouped under category headings in
        /// Categories order; empty categories get no heading.
        /// </summary>
        private void RegisteredStrains()
        {
            UI.Line(_body, ModText.T("My Products"));
            SonCatalogItem[] catalog = SonService.RegisteredCatalog();
            if (catalog.Length == 0) UI.Line(_body, ModText.T("No registered strains."), 40f, 17, UI.Muted);
            foreach (StrainKind category in Categories)
            {
                SonCatalogItem[] items = catalog.Where(i => i.Category == category).ToArray();
                if (items.Length == 0) continue;
                UI.Line(_body, CategoryName(category), 30f, 18, UI.Muted);
                CatalogRows(items);
            }
            CatalogNext();
        }

        /// <summary>
        /// Builds one row per item: icon badge with cart count, name, optional requirement note,
        /// description, price and an Add button. Each item is cached in `_items`. The note's
        /// all-products flag is true only on the all-products catalog, and row height grows with
        /// the note. Both the text column and the icon open the product page.
        /// </summary>
        private void CatalogRows(IEnumerable<SonCatalogItem> catalog)
        {
            foreach (SonCatalogItem item in catalog)
            {
                _items[item.ItemId] = item;
                string note = SonStoreRequirements.Note(
                    item.ItemId, item.Category, item.RegisteredStrain,
                    item.MixingIngredient,
                    _page == Page.Catalog && _allProducts,
                    item.RequiredPerRun);
                float height = SonStoreRequirements.RowHeight(note);
                RectTransform row = UI.Row(_body, height);
                Text badge = QuantityBadge(row, item.Icon,
                    _cart.GetValueOrDefault(item.ItemId)?.Quantity ?? 0);
                RectTransform column = UI.Column(row, 1);
                UI.Size(column, height, flex: 1);
                UI.Line(column, item.Name, 30f, 18);
                if (note != null) UI.Line(column, note, SonStoreRequirements.NoteHeight, SonStoreRequirements.NoteFontSize, UI.Muted);
                UI.Line(column, item.Description, 24f, 14, UI.Muted);
                Text price = UI.Line(column, UI.Money(item.UnitPriceCents), 22f, 17, UI.Green);
                UI.ProductLink(column, () => Run(() => OpenProduct(item)));
                UI.ProductLink(badge.transform.parent.GetComponent<RectTransform>(),
                    () => Run(() => OpenProduct(item)));
                Quantity(item, new QuantityView(badge, price), row);
                Separator();
            }
        }

        /// <summary>
        /// The button is kept in `_cartNext` so RefreshCartSummary can enable it as soon as the
        /// first item is added, without re-rendering.
        /// </summary>
        private void CatalogNext() => _cartNext = UI.Button(_body, ModText.T("View Cart"), () => Run(() => Go(Page.Cart)),
            color: UI.Cyan, enabled: _cart.Count > 0);

        /// <summary>
        /// Draws the editable cart (receipt false) or the checkout summary (receipt true). It
        /// iterates a copy of the lines because remove buttons change `_cart`. An item missing from
        /// `_items` is shown as unavailable and gets no quantity controls. The editable cart ends
        /// with a checkout button; the receipt adds delivery choice, payment choice, change
        /// credits, amounts due and Place Order.
        /// </summary>
        private void Cart(bool receipt)
        {
            UI.Line(_body, receipt ? ModText.T("Order Summary") : ModText.T("Your Cart"), receipt ? 30 : 34,
                receipt ? 20 : 23);
            _emptyCart = UI.Line(_body, ModText.T("Your cart is empty."), 42f, 17, UI.Muted);
            _emptyCart.gameObject.SetActive(_cart.Count == 0);
            // With an empty cart only the heading and the empty notice remain; `_cartTotal` and
            // `_cartNext` stay null and RefreshCartSummary skips them.
            if (_cart.Count == 0) return;
            foreach (SonCartLine line in _cart.Values.ToArray())
            {
                _items.TryGetValue(line.ItemId, out SonCatalogItem item);
                RectTransform rowBlock = UI.Column(_body, receipt ? 4 : 8);
                RectTransform row = UI.Row(rowBlock, receipt ? 40 : 52);
                Text badge = QuantityBadge(row, item?.Icon, line.Quantity,
                    receipt ? 40 : 52);
                UI.Line(row, StationNames.ForItem(line.ItemId,
                    item?.Name ?? ModText.T("Unavailable item")), receipt ? 40 : 52, receipt ? 16 : 18);
                Text price = UI.Line(rowBlock, CartPriceText(line.Quantity,
                    line.UnitPriceCents),
                    receipt ? 40 : 44, receipt ? 14 : 16, UI.Green);
                if (!receipt)
                {
                    QuantityView view = new QuantityView(badge, price, rowBlock);
                    _quantityViews[line.ItemId] = view;
                    UI.Button(row, "X", () => Run(() =>
                    {
                        // A remove click from a row that a later render replaced is ignored,
                        // because the stored view no longer matches.
                        if (!CurrentQuantityView(line.ItemId, view)) return;
                        _cart.Remove(line.ItemId); RemoveQuantityRow(line.ItemId);
                        RefreshCartSummary();
                    }), width: 32f, height: 32f);
                    if (item != null) Quantity(item, view, rowBlock);
                }
                UI.Panel("Divider", rowBlock, UI.Surface).Size(1, flex: 1);
            }
            // The total comes from SonShippingRules.Quote over all lines, not a plain sum, so it
            // can differ from the sum of line totals.
            long total = SonShippingRules.Quote(_cart.Values);
            _cartTotal = UI.Line(_body, ModText.T("Total   ") + UI.Money(total),
                receipt ? 32 : 38, receipt ? 20 : 21, UI.Green);
            if (!receipt)
            {
                _cartNext = UI.Button(_body, ModText.T("Proceed to Checkout"),
                    () => Run(() =>
                    {
                        // RevalidateCart throws after updating the cart when prices changed, so Go
                        // is skipped and the user stays on the cart with the new prices.
                        RevalidateCart(); Go(Page.Receipt);
                    }), color: UI.Cyan);
                return;
            }
            Properties();
            UI.Line(_body, ModText.T("Payment"), 26f, 18); PaymentChoice(ModText.T("Bank balance"), SonPaymentMode.BankAtPurchase);
            PaymentChoice(ModText.T("Cash on collection"), SonPaymentMode.CashOnCollection);
            if (SonService.Save.BankRoundingCreditCents > 0)
                UI.Line(_body, ModText.T("SON bank change   ") + UI.Money(
                        SonService.Save.BankRoundingCreditCents), 30, 17, UI.Muted);
            if (SonService.Save.CashRoundingCreditCents > 0)
                UI.Line(_body, ModText.T("SON cash change   ") + UI.Money(
                        SonService.Save.CashRoundingCreditCents), 30, 17, UI.Muted);
            // With bank payment the full total is due now and nothing later; with cash on
            // collection nothing is due now and the total is shown as due on collection.
            UI.Line(_body, ModText.T("Due now   ") + UI.Money(_payment ==
                SonPaymentMode.BankAtPurchase ? total : 0), 34, 19);
            if (_payment == SonPaymentMode.CashOnCollection)
                UI.Line(_body, ModText.T("Due on collection   ") + UI.Money(total), 30, 17, UI.Muted);
            // Place Order is disabled until PropertyChoices has selected a property; Properties
            // runs just above and sets `_propertyId`.
            UI.Button(_body, ModText.T("Place Order"), Purchase, color: UI.Cyan,
                enabled: _propertyId.Length > 0);
        }

        /// <summary>
        /// One payment radio row, built as a Toggle whose starting state comes from `_payment`.
        /// Turning it on stores that mode, and any change sets `_dirty`, so the redraw shows both
        /// toggles and the amounts due from `_payment`.
        /// </summary>
        private void PaymentChoice(string name, SonPaymentMode payment)
        {
            RectTransform row = UI.Row(_body, 36f);
            RectTransform toggle = UI.Panel("Payment", row, UI.Surface); toggle.Size(26, 26, 0);
            Toggle box = toggle.gameObject.AddComponent<Toggle>();
            box.targetGraphic = toggle.GetComponent<Image>();
            var mark = UI.Panel("Selected", toggle, UI.Selection); mark.Stretch(6, 6, 6, 6);
            box.graphic = mark.GetComponent<Image>();
            box.SetIsOnWithoutNotify(_payment == payment);
            UI.Label(row, name, 17).Size(36f, flex: 1);
            EventHelper.AddListener<bool>(Bind<bool>(value => Run(() =>
            {
                if (value) _payment = payment; _dirty = true;
            })), box.onValueChanged);
        }

        /// <summary>
        /// Fetches delivery properties and caches them for RefreshDeliveryProperties. It keeps the
        /// current selection if still offered, otherwise picks the first property, or the empty id
        /// when there are none, which disables ordering and pickup buttons.
        /// </summary>
        private SonPropertyChoice[] PropertyChoices()
        {
            SonPropertyChoice[] properties = SonService.DeliveryProperties();
            _deliveryProperties = properties;
            if (properties.All(p => p.Id != _propertyId))
                _propertyId = properties.FirstOrDefault()?.Id ?? "";
            return properties;
        }

        /// <summary>
        /// On checkout and Samples only, a changed property list triggers a re-render.
        /// SequenceEqual compares elements in order with their Equals.
        /// </summary>
        private void RefreshDeliveryProperties()
        {
            if ((_page == Page.Receipt || _page == Page.Samples) &&
                !SonService.DeliveryProperties().SequenceEqual(_deliveryProperties))
                _dirty = true;
        }

        private void Properties()
        {
            SonPropertyChoice[] properties = PropertyChoices();
            UI.Line(_body, ModText.T("Delivery Location"), 26f, 18);
            if (properties.Length == 0) { UI.Line(_body, ModText.T("No owned property with a vehicle slot."), 46f, 17, UI.Pink); return; }
            foreach (SonPropertyChoice property in properties)
                UI.Button(_body, property.Name, () => Run(() =>
                {
                    _propertyId = property.Id; _dirty = true;
                }), color: property.Id == _propertyId ? UI.Cyan : (Color?)null, height: 34f);
        }

        /// <summary>
        /// Looks the selected id up in a fresh property list at purchase time and returns its name
        /// for the confirmation, throwing if it is no longer offered.
        /// </summary>
        private string ValidateProperty()
        {
            return SonService.DeliveryProperties().FirstOrDefault(p => p.Id == _propertyId)?.Name
                       ?? throw new InvalidOperationException(ModText.T("Choose an owned property with a vehicle slot for SON shipping."));
        }

        /// <summary>
        /// Reprices the cart against the live catalog before checkout or purchase. Duplicate
        /// catalog ids are collapsed to their first entry, and the cart snapshot is passed to
        /// SonPhoneRules.Reprice with those prices. The cart and `_items` are replaced with the
        /// result, and if anything differs from the snapshot the method throws so the user can
        /// review the new total.
        /// </summary>
        private void RevalidateCart()
        {
            Dictionary<string, SonCatalogItem> catalog = SonService.CatalogAll()
                .GroupBy(i => i.ItemId).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            SonPhoneRules.CartLine[] snapshot = CartSnapshot();
            SonPhoneRules.CartLine[] repriced = SonPhoneRules.Reprice(snapshot,
                catalog.ToDictionary(p => p.Key, p => p.Value.UnitPriceCents,
                    StringComparer.Ordinal));
            // The repriced lines are quoted before the cart is replaced, so if Quote throws the
            // cart is left as it was.
            SonShippingRules.Quote(repriced.Select(l => new SonCartLine(
                l.ItemId, l.Quantity, l.UnitPriceCents)));
            bool changed = !snapshot.SequenceEqual(repriced);
            foreach (SonPhoneRules.CartLine line in repriced) _items[line.ItemId] = catalog[line.ItemId];
            ReplaceCart(repriced);
            // `_dirty` is set before throwing so the cart screen redraws with the updated prices
            // even though the caller's action stops.
            if (changed) { _dirty = true; throw new InvalidOperationException(ModText.T("Prices changed. Review the updated total.")); }
        }

        /// <summary>
        /// Places the order as one transaction: check registration, reprice (throwing on changes),
        /// confirm the property, then build the confirmation text before calling PlaceOrder. The
        /// cart is cleared and the confirmation page shown only after PlaceOrder returns, so a
        /// failed order leaves the cart in place.
        /// </summary>
        private void Purchase() => Transaction(() =>
        {
            RequireRegistered(); RevalidateCart(); string propertyName = ValidateProperty();
            SonCartLine[] lines = _cart.Values.ToArray();
            long total = SonShippingRules.Quote(lines);
            // Line totals use checked multiplication, so an overflowing quantity times price
            // throws instead of showing a wrapped amount.
            var confirmation = lines.Select(l => l.Quantity + ModText.T(" x ") + _items[l.ItemId].Name + "   " + UI.Money(checked(l.Quantity * l.UnitPriceCents))).ToList();
            confirmation.Add(ModText.T("Total   ") + UI.Money(total));
            confirmation.Add(_payment == SonPaymentMode.BankAtPurchase ?
                ModText.T("Paid from bank balance") : ModText.T("Cash on collection"));
            confirmation.Add(propertyName); confirmation.Add(ModText.T("Arrival   ") + Arrival()); string[] confirmationLines = confirmation.ToArray();
            SonService.PlaceOrder(lines, _propertyId, _payment);
            _cart.Clear(); _confirmation = confirmationLines; _pickupConfirmation = false;
            _message = ModText.T("Order placed"); Go(Page.Confirmation);
        });

        /// <summary>
        /// The delivery hour is zero-padded to two digits, so an hour of 7 shows as "07:00".
        /// </summary>
        private string Arrival() => SonService.Settings.DeliveryHour.ToString("00") + ":00";

        /// <summary>
        /// Sample registration page. It fingerprints the inventory for Tick, creates a drag helper
        /// whose drop selects and queues the sample at once, and revalidates any stored selection.
        /// It then draws the target slot, name field, product preview, Add Submission button and
        /// eligible inventory rows. With submissions queued it adds the queue, delivery choice, fee
        /// and Request Pickup.
        /// </summary>
        private void Samples()
        {
            UI.Line(_body, ModText.T("Register a Sample"), 36f, 23);
            UI.Line(_body, ModText.T("Spore strains require two matching prototype syringes."),
                46f, 14, UI.Muted);
            SonPhoneInventory.Entry[] inventory = SonPhoneInventory.Entries();
            _inventorySignature = SonPhoneInventory.Signature(inventory);
            _inventory = new SonPhoneInventory(this, reference =>
            {
                SelectSample(reference);
                AddSubmission();
            });
            SonPrototypeChoice selected = null;
            if (_sample != null)
            {
                try { selected = SonPhoneInventory.Validate(_sample); }
                catch (Exception e)
                {
                    // The known prototype may have been consumed or moved while this
                    // screen was idle. Clear the stale selection before continuing.
                    _sample = null; _sampleName = "";
                    Error(e.Message);
                }
            }

            RectTransform selection = UI.Row(_body, 92f, 8f);
            RectTransform target = UI.Slot(selection,
                selected?.Icon, selected == null ? 0 : SonSampleRules.Required(selected.Kind), 88f);
            if (selected == null)
                Symbol(target, SonPhoneSymbol.Flask, 44f, UI.Muted)
                    .rectTransform.Stretch(20, 20, 20, 20);
            _inventory.SetTarget(target);
            RectTransform details = UI.Column(selection, 3f); details.Size(92f, flex: 1f);
            UI.Line(details, selected?.Name ?? ModText.T("New strain"), 38f, 18); UI.Line(details,
                selected == null ? ModText.T("Awaiting sample") : CategoryName(selected.Kind),
                28f, 14, UI.Muted);
            if (selected != null)
            {
                UI.Line(_body, ModText.T("Strain name"), 24f, 16, UI.Muted);
                InputField name = UI.Input(_body, _sampleName, value => _sampleName = value, 40, false, false);
                TrackField(name); SampleResult(selected);
                UI.Button(_body, ModText.T("Add Submission"), () => Run(AddSubmission),
                    color: UI.Cyan, enabled: !_submissions.Any(s => s.RecipeKey == selected.Key));
            }
            UI.Line(_body, ModText.T("Inventory"), 30f, 19);
            if (inventory.Length == 0)
                UI.Line(_body, ModText.T("No eligible samples in inventory."), 46f, 17, UI.Muted);
            foreach (SonPhoneInventory.Entry entry in inventory)
            {
                RectTransform row = UI.Row(_body, 62f, 8f);
                RectTransform slot = UI.Slot(row, entry.Icon, entry.Count, 58f);
                _inventory.Bind(slot, entry);
                UI.Button(row, entry.Choice.Name,
                    () => _inventory?.Click(entry.Reference, true), height: 54f);
            }
            if (_submissions.Count == 0) return;
            Separator(); UI.Line(_body, ModText.T("Submissions (") + _submissions.Count + ")", 32f, 20);
            foreach (SonSubmission submission in _submissions.ToArray())
            {
                RectTransform bay = UI.Row(_body, 42f, 8f);
                UI.Label(bay, submission.Name, 17).Size(42f, flex: 1f);
                UI.Button(bay, "X", () => Run(() =>
                { _submissions.Remove(submission); _dirty = true; }), width: 36f, height: 36f);
            }
            Properties();
            // The fee is converted to cents and stored as the quoted fee, so RequestPickup can
            // detect a settings change since this render. A fee of 2500 cents with three
            // submissions shows a bank payment of 7500.
            long registrationFee = SonShippingRules.Cents(SonService.Settings.RegistrationFee);
            _quotedRegistrationFee = registrationFee;
            UI.Line(_body, ModText.T("Per strain   ") + UI.Money(registrationFee), 30, 17, UI.Muted);
            UI.Line(_body, ModText.T("Bank payment   ") + UI.Money(checked(registrationFee *
                    _submissions.Count)), 36, 20, UI.Green);
            UI.Button(_body, ModText.T("Request Pickup"), RequestPickup, color: UI.Cyan,
                enabled: _submissions.Count > 0 && _propertyId.Length > 0);
        }

        /// <summary>
        /// Preview of what a registered strain yields: product icon, starting sale price, the SON
        /// input item and its unit price, and effects. The sale price shows as a dash unless it is
        /// positive. Kinds not matched by the switch, such as Meth, fall to the last label.
        /// </summary>
        private void SampleResult(SonPrototypeChoice choice)
        {
            UI.Line(_body, ModText.T("Final product"), 26f, 18);
            RectTransform row = UI.Row(_body, 86f, 8f);
            UI.Picture(row, choice.Icon, 80f);
            RectTransform prices = UI.Column(row, 3); prices.Size(80f, flex: 1f);
            UI.Line(prices, ModText.T("Starting sale price"), 32f, 15, UI.Muted);
            string sale = choice.StartingSalePriceCents is > 0 and var priceCents
                ? UI.Money(priceCents) : "-";
            UI.Line(prices, sale, 32, 23, UI.Green);
            string input = choice.Kind switch
            {
                StrainKind.Weed => ModText.T("Seed"),
                StrainKind.Coca => ModText.T("Coca seed"),
                StrainKind.Spores => ModText.T("Spore syringe"),
                _ => "Pseudo"
            };
            UI.Line(_body, ModText.T("SON input: ") + input, 24, 15, UI.Muted);
            UI.Line(_body, UI.Money(choice.UnitPriceCents) + ModText.T(" each from SON"),
                26, 17, UI.Green);
            UI.Line(_body, ModText.T("Effects"), 24, 16, UI.Muted);
            foreach (string effect in choice.Effects) UI.Line(_body, effect, 26f, 17);
            if (choice.Effects.Length == 0) UI.Line(_body, ModText.T("None"), 26, 16, UI.Muted);
        }

        /// <summary>
        /// Validation runs before anything is stored, so an invalid reference throws and the
        /// previous selection stays. On success the name field is prefilled with the prototype's
        /// name, any drag is cancelled and the page redrawn.
        /// </summary>
        internal void SelectSample(SonPhoneInventory.Reference reference)
        {
            RequireRegistered();
            SonPrototypeChoice choice = SonPhoneInventory.Validate(reference);
            _sample = reference; _sampleName = choice.Name;
            _inventory?.CancelDrag();
            _dirty = true; _message = "";
        }

        /// <summary>
        /// Queues the selected sample under its cleaned strain name after checks for registration,
        /// a selection, a still-valid prototype and a non-blank name.
        /// SonPhoneRules.RequireNewSubmission checks the new recipe key against those already
        /// queued. The selection is then cleared so the next sample starts fresh.
        /// </summary>
        private void AddSubmission()
        {
            RequireRegistered();
            if (_sample == null) throw new InvalidOperationException(ModText.T("Select a sample."));
            SonPrototypeChoice choice = SonPhoneInventory.Validate(_sample);
            if (string.IsNullOrWhiteSpace(_sampleName)) throw new InvalidOperationException(ModText.T("Enter a strain name."));
            SonPhoneRules.RequireNewSubmission(
                _submissions.Select(s => s.RecipeKey), choice.Key, 512);
            _submissions.Add(new SonSubmission(choice.Key, StrainRules.CleanName(_sampleName)));
            _sample = null; _sampleName = ""; _message = ModText.T("Submission added"); _dirty = true;
        }

        /// <summary>
        /// Sends every queued submission as one pickup request. It requires at least one
        /// submission, a valid property, a queue still valid against inventory and the same fee
        /// quoted on screen. The bank total is the fee times the count with checked multiplication.
        /// The confirmation is built before RequestPickups, and the queue is cleared only after it
        /// returns.
        /// </summary>
        private void RequestPickup() => Transaction(() =>
        {
            RequireRegistered();
            if (_submissions.Count == 0) throw new InvalidOperationException(ModText.T("Add at least one submission."));
            string propertyName = ValidateProperty();
            SonPhoneInventory.ValidateQueue(_submissions);
            SonSubmission[] submissions = _submissions.ToArray();
            long registrationFee = SonShippingRules.Cents(
                SonService.Settings.RegistrationFee);
            if (registrationFee != _quotedRegistrationFee)
                throw new InvalidOperationException(
                    ModText.T("Registration fee changed. Review the updated total."));
            long total = checked(registrationFee * submissions.Length);
            string[] confirmationLines = submissions.Select(s => s.Name)
                .Concat(new[]
                {
                    ModText.T("Registration fee   ") + UI.Money(total),
                    ModText.T("Paid from bank balance"), propertyName,
                    ModText.T("Arrival   ") + Arrival(),
                    ModText.T("Awaiting sample collection")
                }).ToArray();
            SonService.RequestPickups(submissions, _propertyId);
            _submissions.Clear(); _sample = null; _sampleName = ""; _confirmation = confirmationLines;
            _pickupConfirmation = true; _message = ModText.T("Pickup requested"); Go(Page.Confirmation);
        });

        /// <summary>
        /// Shows a check mark, a heading matching `_pickupConfirmation` and the lines stored by
        /// Purchase or RequestPickup, plus links to orders and back to the shop.
        /// </summary>
        private void Confirmation()
        {
            RectTransform check = UI.Row(_body, 70f, 8f);
            Symbol(check, SonPhoneSymbol.Check, 48f, UI.Green);
            UI.Line(check, _pickupConfirmation ? ModText.T("Pickup Requested") : ModText.T("Order Placed"), 70, 23);
            foreach (string line in _confirmation) UI.Line(_body, line, 44f, 18);
            UI.Button(_body, ModText.T("View Orders & Pickups"), () => Run(() => Go(Page.Orders)),
                color: UI.Cyan);
            UI.Button(_body, ModText.T("Continue Shopping"), () => Run(() => Go(Page.Shop)));
        }

        private void Separator() => UI.Panel("Divider", _body, UI.Surface).Size(1, flex: 1);
        private static void RequireRegistered() => SonService.RequireUnlocked();

        /// <summary>
        /// Input is released before switching, so a focused field on the old page gives back
        /// IsTyping and selection before its widget is destroyed.
        /// </summary>
        private void Go(Page page)
        {
            ReleaseInput(); _page = page; _dirty = true; _resetScroll = true;
        }

        /// <summary>
        /// Back steps in order: first leave a focused field, then Receipt to Cart, Product to its
        /// source page, Catalog to Shop, any other page to Home, and from Home close the app.
        /// </summary>
        private void Back()
        {
            if (_inputs.Any(f => f != null && f.isFocused)) { ReleaseInput(); _dirty = true; }
            else if (_page == Page.Receipt) Go(Page.Cart);
            else if (_page == Page.Product) Go(_productReturn);
            else if (_page == Page.Catalog) Go(Page.Shop);
            else if (_page != Page.Home) Go(Page.Home);
            else { ReleaseInput(); CloseApp(); }
        }

        /// <summary>
        /// The phone's back or exit request is consumed only while this app is open, and it is
        /// routed through Back so it walks the page stack like the header button.
        /// </summary>
        public override void Exit(ExitAction exit)
        {
            if (exit.Used || !IsOpen()) return;
            exit.Used = true;
            Run(Back);
        }

        protected override void OnPhoneClosed()
        {
            OnClosing();
            base.OnPhoneClosed();
        }

        /// <summary>
        /// Called on phone close and possibly from outside; it drops login form references and
        /// marks the screen dirty so the next open starts with a fresh render.
        /// </summary>
        internal void OnClosing()
        {
            ReleaseInput(); ForgetLogin(); _wasOpen = false; _dirty = true;
        }

        /// <summary>
        /// Runs a quick action unless disposed or a transaction is busy. A save change found by
        /// SynchronizeSave drops the action. `_isError` is cleared first, so an action that
        /// succeeds moves the status off the previous error. Exceptions become the shown error.
        /// </summary>
        internal void Run(Action action)
        {
            if (_disposed || _busy) return;
            try
            { if (SynchronizeSave()) return; _isError = false; action(); }
            catch (Exception e) { Error(e.Message); }
        }

        /// <summary>
        /// Like Run, but also rejected within half a second of the previous transaction's end, and
        /// it sets `_busy` for its duration. The finally block always restarts the half-second gap
        /// and marks the screen dirty, whether the action succeeded, threw or was skipped for a
        /// save change.
        /// </summary>
        private void Transaction(Action action)
        {
            if (_disposed || _busy || Time.unscaledTime < _nextTransaction) return;
            _busy = true;
            try
            { if (SynchronizeSave()) return; _isError = false; action(); }
            catch (Exception e) { Error(e.Message); }
            finally { _busy = false; _nextTransaction = Time.unscaledTime + .5f; _dirty = true; }
        }

        /// <summary>
        /// Stores the message as an error, paints it on the status line at once without waiting for
        /// UpdateStatus, and logs it.
        /// </summary>
        internal void Error(string message)
        {
            _message = message; _isError = true;
            if (_status != null) { _status.color = UI.Pink; _status.text = message; }
            BrateVoMod.Log?.Warning("SON phone: " + message);
        }

        /// <summary>
        /// Pushes the current message to the login error line and the status line. A changed login
        /// error regrows the form: the extra height is the text's preferred height plus 4 minus the
        /// standard feedback height, never negative. A 40-unit preferred height against a 20-unit
        /// slot gives 24 extra units, added to both the line and the form, followed by a forced
        /// relayout.
        /// </summary>
        private void UpdateStatus()
        {
            if (_loginError != null && _registrationRoot != null)
            {
                string feedback = _isError ? _message : "";
                if (_loginError.text != feedback)
                {
                    _loginError.text = feedback;
                    _feedbackExtra = Math.Max(0f,
                        _loginError.preferredHeight + 4f - SonPhoneLayout.Feedback);
                    UI.Size(_loginError, SonPhoneLayout.Feedback + _feedbackExtra);
                    UI.Size(_registrationRoot, SonPhoneLayout.RegistrationHeight + _feedbackExtra);
                    UpdateViewport(true);
                }
            }
            if (_status == null) return;
            _status.color = _isError ? UI.Pink : UI.Muted;
            _status.text = StatusMessage();
        }

        /// <summary>
        /// Status text precedence: an error, or any message that is not a pickup-request note,
        /// wins. A pickup note gives way to the live pickup reminder when one exists. Otherwise the
        /// service status is shown unless it is itself a pickup-request note, and the reminder,
        /// possibly empty, is the last fallback.
        /// </summary>
        private string StatusMessage()
        {
            // Requesting a pickup does not dispatch the van, so retain the pickup
            // lifecycle reminder instead of replacing it with a generic save note.
            if (!string.IsNullOrEmpty(_message) && (_isError || !IsPickupRequestStatus(_message))) return _message;
            string pickup = PickupStatusMessage();
            if (!string.IsNullOrEmpty(_message) && pickup.Length > 0) return pickup;
            string status = SonService.Status;
            return !string.IsNullOrEmpty(status) && !IsPickupRequestStatus(status) ?
                status : pickup;
        }

        /// <summary>
        /// ModText.Is compares a message against the given source text; both wordings of the
        /// pickup-request note count.
        /// </summary>
        private static bool IsPickupRequestStatus(string message) =>
            ModText.Is(message, "Pickup requested") || ModText.Is(message,
                "Pickup requested. Keep each prototype for the shipping van.");

        /// <summary>
        /// Builds a pickup reminder from pickups that still have uncollected samples and are
        /// scheduled, arrived or missed. An arrived van returns at once; otherwise any scheduled
        /// pickup outranks a missed one, and with neither the result is empty.
        /// </summary>
        private static string PickupStatusMessage()
        {
            if (!SonService.Ready) return "";
            bool requested = false, missed = false;
            foreach (SonPickup pickup in SonService.Save.Pickups)
            {
                switch (pickup.Status)
                {
                    case SonPickupStatus.Scheduled:
                    case SonPickupStatus.Arrived:
                    case SonPickupStatus.Missed:
                        if (pickup.Samples.Any(sample => !sample.Collected))
                        {
                            if (pickup.Status == SonPickupStatus.Arrived)
                                return ModText.T(
                                    "Pickup van arrived. Deposit your prototypes in its sample slot.");
                            requested |= pickup.Status == SonPickupStatus.Scheduled;
                            missed |= pickup.Status == SonPickupStatus.Missed;
                        }
                        break;
                }
            }
            return requested ? ModText.T("Pickup requested. Keep each prototype for the shipping van.")
                : missed ? ModText.T("Pickup missed. Contact Son's Shipping to retry or cancel.") : "";
        }

        /// <summary>
        /// One-time teardown guarded by `_disposed`. It clears the session so wrapped callbacks
        /// stop, unsubscribes, releases input, closes the app and drops all state. It then removes
        /// the icon from the home screen and its UI panel, destroys the root, detaches the
        /// container's parent, runs the base S1API cleanup and removes this app from the S1API
        /// registry list by reflection. Each outward step runs in Cleanup so one failure does not
        /// stop the rest.
        /// </summary>
        internal void DisposeUi()
        {
            if (_disposed) return; _disposed = true; _session.Clear();
            if (_subscribed)
            {
                SonService.Changed -= Changed; _subscribed = false;
            }
            try { ReleaseInput(); }
            finally
            {
                Cleanup("close app", CloseApp);
                _cart.Clear(); _items.Clear(); _submissions.Clear(); _inputs.Clear();
                ForgetQuantityUi();
                ForgetProduct();
                _sample = null; _sampleName = ""; _propertyId = "";
                _confirmation = Array.Empty<string>();
                Cleanup("icon", () =>
                {
                    if (_iconButton == null) return;
                    _iconButton.onClick.RemoveAllListeners();
                    _iconButton.gameObject.SetActive(false);
                    if (_iconHome != null)
                    {
                        _iconHome.appIcons?.Remove(_iconButton);
                        Il2CppScheduleOne.UISelectable selectable =
                            _iconButton.GetComponent<Il2CppScheduleOne.UISelectable>();
                        if (selectable != null && _iconHome.uiPanel != null)
                            _iconHome.uiPanel.RemoveSelectable(selectable, true);
                    }
                    UnityEngine.Object.Destroy(_iconButton.gameObject);
                });
                Cleanup("panel", () =>
                {
                    if (_root != null)
                    { _root.gameObject.SetActive(false); UnityEngine.Object.Destroy(_root.gameObject); }
                });
                Cleanup("app container", () =>
                {
                    // The container's parent is deactivated and unparented rather than destroyed,
                    // which takes it off the phone while leaving destruction to whoever owns it.
                    if (_container != null && _container.transform.parent != null)
                    {
                        Transform detached = _container.transform.parent;
                        detached.gameObject.SetActive(false);
                        detached.SetParent(null, false);
                    }
                });
                Cleanup("S1API listeners", () => base.OnDestroyed());
                Cleanup("S1API registration", () =>
                {
                    // The registry type and its public static RegisteredApps field are looked up
                    // by name; if either is absent or the value is not an IList, nothing is
                    // removed.
                    System.Reflection.FieldInfo field = typeof(PhoneApp).Assembly
                        .GetType("S1API.Internal.Patches.PhoneAppRegistry")
                        ?.GetField("RegisteredApps",
                            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    if (field?.GetValue(null) is System.Collections.IList apps) apps.Remove(this);
                });
                // Every widget reference is nulled so later Tick or Render calls see no UI and
                // return early.
                _root = null; _body = null; _header = null; _scroll = null;
                _status = null; _iconButton = null; _loginBackground = null;
                _navigation = null; _headerCart = null; _screenTitle = null;
                _cartBadge = null; _dashboardEta = null;
                _headerBackground = null; _container = null; _iconHome = null;
            }
        }

        /// <summary>
        /// Detach always runs in finally, so the runtime stops holding this app even if disposal
        /// throws.
        /// </summary>
        protected override void OnDestroyed()
        {
            try { DisposeUi(); }
            catch (Exception e) { BrateVoMod.Log?.Warning("SON phone cleanup: " + e.Message); }
            finally { SonPhoneAppRuntime.Detach(this); }
        }

        /// <summary>
        /// Drops the per-render quantity views and cart summary widgets, so SetQuantity and
        /// RefreshCartSummary stop touching widgets that are about to be destroyed.
        /// </summary>
        private void ForgetQuantityUi()
        {
            _quantityViews.Clear(); _cartNavigation = null; _cartTotal = null;
            _emptyCart = null; _cartNext = null;
        }

        /// <summary>
        /// True only when the view passed in is still the one registered for the id, which tells a
        /// live widget from one left by an earlier render.
        /// </summary>
        private bool CurrentQuantityView(string id, QuantityView view) =>
            _quantityViews.TryGetValue(id, out QuantityView current) && ReferenceEquals(current, view);

        /// <summary>
        /// Cart price text with unit price and line total; quantity 3 at 1250 cents gives a line
        /// total of 3750 cents, and checked multiplication throws on overflow.
        /// </summary>
        private static string CartPriceText(int quantity, long unitPriceCents) =>
            UI.Money(unitPriceCents) + ModText.T(" each\nLine total ") +
            UI.Money(checked(quantity * unitPriceCents));

        /// <summary>
        /// An item slot with its cart count at the lower right, left blank at zero; the count uses
        /// invariant digits.
        /// </summary>
        private static Text QuantityBadge(Transform parent, Sprite icon, int count,
            float size = 60f)
        {
            Text label = UI.Label(UI.Slot(parent, icon, 0, size),
                count > 0 ? count.ToString(CultureInfo.InvariantCulture) : "",
                15, Color.white, TextAnchor.LowerRight);
            label.rectTransform.Stretch(left: 3f, bottom: 3f, right: 5f, top: 3f);
            return label;
        }

        /// <summary>
        /// Builds quantity controls for an item and registers its view. Catalog and strains pages
        /// get only an Add button, disabled at the item's order capacity. Other pages get minus, a
        /// numeric field and plus. Each click first checks that its view is still current, then
        /// sets the cart quantity from the live cart value, not the value at render time.
        /// </summary>
        private void Quantity(SonCatalogItem item, QuantityView view, Transform parent)
        {
            _quantityViews[item.ItemId] = view;
            int quantity = _cart.GetValueOrDefault(item.ItemId)?.Quantity ?? 0;
            int capacity = SonOrderCapacity.ForItem(item.ItemId);
            if (_page == Page.Catalog || _page == Page.Strains)
            {
                view.Plus = UI.Button(parent, ModText.T("Add"), () => Run(() =>
                {
                    if (CurrentQuantityView(item.ItemId, view))
                        SetQuantity(item, (_cart.GetValueOrDefault(item.ItemId)?.Quantity ?? 0) + 1);
                }), width: 58f, enabled: quantity < capacity, color: UI.Cyan, height: 34f);
                return;
            }
            RectTransform stepper = UI.Row(parent, 36f, 8f);
            view.Minus = UI.Button(stepper, "-", () => Run(() =>
            {
                if (CurrentQuantityView(item.ItemId, view))
                    SetQuantity(item, (_cart.GetValueOrDefault(item.ItemId)?.Quantity ?? 0) - 1);
            }), width: 40f, enabled: quantity > 0, height: 36f);
            InputField input = UI.Input(stepper,
                quantity.ToString(CultureInfo.InvariantCulture), null, 5, false, false);
            view.Input = input;
            input.contentType = InputField.ContentType.IntegerNumber;
            input.Size(36f, flex: 1);
            Text text = input.textComponent;
            text.alignment = TextAnchor.MiddleCenter;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.rectTransform.Stretch(left: 8f, bottom: 2f, right: 8f, top: 2f);
            // Applies a typed quantity when editing ends. Non-numbers and negatives throw, and any
            // positive amount above capacity throws with the allowed range. A zero request is
            // checked against a fixed 10000 bound, so it always passes regardless of capacity. The
            // finally block writes back the real cart quantity, so a rejected entry reverts in the
            // field.
            EventHelper.AddListener<string>(Bind<string>(value => Run(() =>
            {
                if (!CurrentQuantityView(item.ItemId, view)) return;
                try
                {
                    if (!int.TryParse(value, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int requested) || requested < 0)
                        throw new InvalidOperationException(ModText.T("Invalid cart quantity."));
                    int maximum = requested == 0 ? 10000 : SonOrderCapacity.ForItem(item.ItemId);
                    if (requested > maximum)
                        throw new InvalidOperationException(ModText.T("Quantity must be 0 to ") + maximum + ".");
                    SetQuantity(item, requested);
                }
                finally
                {
                    if (CurrentQuantityView(item.ItemId, view))
                        input.SetTextWithoutNotify(
                            (_cart.GetValueOrDefault(item.ItemId)?.Quantity ?? 0)
                                .ToString(CultureInfo.InvariantCulture));
                }
            })), input.onEndEdit);
            TrackField(input);
            view.Plus = UI.Button(stepper, "+", () => Run(() =>
            {
                if (CurrentQuantityView(item.ItemId, view))
                    SetQuantity(item, (_cart.GetValueOrDefault(item.ItemId)?.Quantity ?? 0) + 1);
            }), width: 40f, enabled: quantity < capacity, height: 36f);
        }

        /// <summary>
        /// Sets one item's cart quantity. For zero it uses the cached item; otherwise it requires
        /// the item to be in the service's current catalog for its category, which also gives the
        /// latest price. SonPhoneRules.SetQuantity returns the new lines, bounded by capacity and a
        /// fixed limit, which replace the cart. Then the item's view is updated in place (or its
        /// cart row removed at zero) and the cart summary refreshed.
        /// </summary>
        private void SetQuantity(SonCatalogItem item, int quantity)
        {
            SonCatalogItem current = quantity == 0 ? _items.GetValueOrDefault(item.ItemId) ?? item :
                SonService.Catalog(item.Category).FirstOrDefault(i => i.ItemId == item.ItemId)
                ?? throw new InvalidOperationException(ModText.T("This product is no longer available."));
            int maximum = quantity == 0 ? 10000 : SonOrderCapacity.ForItem(item.ItemId);
            SonPhoneRules.CartLine[] updated = SonPhoneRules.SetQuantity(CartSnapshot(),
                item.ItemId, quantity, current.UnitPriceCents, maximum, 100000000L);
            _items[item.ItemId] = current; ReplaceCart(updated);
            if (_quantityViews.TryGetValue(item.ItemId, out QuantityView view))
            {
                // Only cart rows are removed at zero; catalog and product views stay and just show
                // a blank badge.
                if (quantity == 0 && view.CartRow != null) RemoveQuantityRow(item.ItemId);
                else
                {
                    string text = quantity.ToString(CultureInfo.InvariantCulture);
                    view.Input?.SetTextWithoutNotify(text);
                    if (view.Minus != null) view.Minus.interactable = quantity > 0;
                    if (view.Plus != null) view.Plus.interactable = quantity < maximum;
                    view.Badge.text = quantity > 0 ? text : "";
                    // Catalog and product views show the unit price, while cart rows show unit
                    // price and line total, since the same view type serves both.
                    view.Price.text = view.CartRow == null ?
                        UI.Money(current.UnitPriceCents) :
                        CartPriceText(quantity, current.UnitPriceCents);
                }
            }
            RefreshCartSummary();
        }

        /// <summary>
        /// Updates the header badge, cart total, next button and empty notice from `_cart` without
        /// a re-render; each widget is skipped when the current page did not build it.
        /// </summary>
        private void RefreshCartSummary()
        {
            if (_cartNavigation != null) _cartNavigation.text =
                CartCountText(_cart.Values.Sum(l => l.Quantity));
            if (_cartTotal != null) _cartTotal.text = ModText.T("Total   ") +
                UI.Money(_cart.Count == 0 ? 0 : SonShippingRules.Quote(_cart.Values));
            if (_cartNext != null) _cartNext.interactable = _cart.Count > 0;
            if (_emptyCart != null) _emptyCart.gameObject.SetActive(_cart.Count == 0);
        }

        /// <summary>
        /// Caps the badge at three characters: 150 shows "99+", and a negative sum would show "0".
        /// </summary>
        private static string CartCountText(int quantity) => quantity > 99 ? "99+" :
            Math.Max(0, quantity).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Copies the cart into the line records that SonPhoneRules works on, so rule code never
        /// touches `_cart` directly.
        /// </summary>
        private SonPhoneRules.CartLine[] CartSnapshot()
        {
            return _cart.Values.Select(l => new SonPhoneRules.CartLine(
                l.ItemId, l.Quantity, l.UnitPriceCents)).ToArray();
        }

        /// <summary>
        /// Rebuilds `_cart` from rule output; Dictionary.Add throws on a repeated item id in the
        /// lines passed in.
        /// </summary>
        private void ReplaceCart(IEnumerable<SonPhoneRules.CartLine> lines)
        {
            _cart.Clear();
            foreach (SonPhoneRules.CartLine line in lines)
                _cart.Add(line.ItemId, new SonCartLine(line.ItemId, line.Quantity, line.UnitPriceCents));
        }

        /// <summary>
        /// Removes one cart row without a full render. The view is unregistered and its field's
        /// listeners and tracking are removed, then the row is detached, destroyed and the layout
        /// rebuilt. The body's scroll offset is restored afterwards so the list does not jump.
        /// </summary>
        private void RemoveQuantityRow(string id)
        {
            if (!_quantityViews.Remove(id, out QuantityView view) || view.CartRow == null) return;
            if (view.Input != null)
            {
                view.Input.onEndEdit.RemoveAllListeners(); _inputs.Remove(view.Input);
            }
            Vector2 position = _body != null ? _body.anchoredPosition : Vector2.zero;
            view.CartRow.gameObject.SetActive(false);
            view.CartRow.SetParent(null, false); UnityEngine.Object.Destroy(view.CartRow.gameObject);
            // Measure the replacement before UnityEngine.Object.Destroy takes effect;
            // otherwise the stale row keeps the layout and scroll range one item tall.
            if (_body != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_body);
                _body.anchoredPosition = position;
            }
        }

        /// <summary>
        /// Resets the product page target; with an empty id ProductDetails shows the unavailable
        /// notice.
        /// </summary>
        private void ForgetProduct()
        {
            _productId = ""; _productReturn = Page.Catalog;
        }

        /// <summary>
        /// Remembers whether the product was opened from registered strains or a catalog, so Back
        /// and the bottom tab highlight go back to the right section.
        /// </summary>
        private void OpenProduct(SonCatalogItem item)
        {
            _productReturn = _page == Page.Strains ? Page.Strains : Page.Catalog;
            _productId = item.ItemId; Go(Page.Product);
        }

        /// <summary>
        /// Detail view for `_productId`, read from the `_items` cache: name, icon with cart count,
        /// category, unit price, requirement note, description and quantity controls. The note's
        /// all-products flag follows the source page. If the item is no longer cached, only a
        /// notice and a button back to the source page are shown.
        /// </summary>
        private void ProductDetails()
        {
            if (!_items.TryGetValue(_productId, out SonCatalogItem item))
            {
                UI.Paragraph(_body, ModText.T("This product is no longer available."), 16);
                UI.Button(_body, ModText.T("Back to Products"), () => Run(() => Go(_productReturn)));
                return;
            }
            UI.Paragraph(_body, item.Name, 22).fontStyle = FontStyle.Bold;
            RectTransform header = UI.Row(_body, 76f, 8f);
            Text badge = QuantityBadge(header, item.Icon,
                _cart.GetValueOrDefault(item.ItemId)?.Quantity ?? 0, 72f);
            RectTransform details = UI.Column(header, 1f);
            UI.Line(details, CategoryName(item.Category), 22f, 14, UI.Muted);
            UI.Line(details, ModText.T("Unit price"), 22f, 14, UI.Muted);
            Text price = UI.Line(details, UI.Money(item.UnitPriceCents), 28f, 20, UI.Green);
            string note = SonStoreRequirements.Note(item.ItemId, item.Category,
                item.RegisteredStrain, item.MixingIngredient,
                _productReturn == Page.Catalog && _allProducts,
                item.RequiredPerRun);
            if (note != null) UI.Paragraph(_body, note, 14, UI.Muted);
            UI.Paragraph(_body, item.Description, 16, UI.Ink);
            UI.Line(_body, ModText.T("Quantity"), 24f, 14, UI.Muted);
            Quantity(item, new QuantityView(badge, price), _body);
            CatalogNext();
        }

        /// <summary>
        /// Any kind not listed, including Spores, maps to the shrooms label.
        /// </summary>
        private static string CategoryName(StrainKind kind) => kind switch
        {
            StrainKind.Weed => ModText.T("Weed"),
            StrainKind.Meth => ModText.T("Meth"),
            StrainKind.Coca => ModText.T("Coke"),
            _ => ModText.T("Shrooms")
        };

        private static void Pin(RectTransform rect, float left, float bottom,
            float right, float top) => UI.Stretch(rect, left, bottom, right, top);

        /// <summary>
        /// A tinted symbol image that defaults to the ink colour.
        /// </summary>
        private static Image Symbol(Transform parent, SonPhoneSymbol symbol,
            float size, Color? color = null)
        {
            Image image = UI.Picture(parent, SonPhoneIcons.Get(symbol), size);
            image.color = color ?? UI.Ink;
            return image;
        }

        /// <summary>
        /// Square header icon button with a tooltip. The close symbol is pink and all others green,
        /// and the icon is inset 7 units on every side.
        /// </summary>
        private Button SymbolAction(Transform parent, SonPhoneSymbol symbol, string tooltip,
            Action action, float size = 36f)
        {
            Button button = UI.IconButton(parent, "", tooltip, action);
            UI.Size(button, size, size, 0f);
            bool close = symbol == SonPhoneSymbol.Close;
            Image image = Symbol(button.transform, symbol, 22f,
                close ? UI.Pink : UI.Green);
            image.gameObject.name = close ? "SON_HeaderCloseIcon" : "SON_HeaderActionIcon";
            Pin(image.rectTransform, 7f, 7f, 7f, 7f);
            return button;
        }

        /// <summary>
        /// Sets the header title for the current page and points `_cartNavigation` at the header
        /// cart badge, so RefreshCartSummary keeps the badge count current after later quantity
        /// changes.
        /// </summary>
        private void MemberChrome()
        {
            if (_screenTitle != null) _screenTitle.text = _page switch
            {
                Page.Home => "SON",
                Page.Shop => ModText.T("Shop"),
                Page.Catalog => _allProducts ? ModText.T("All Products") : CategoryName(_category),
                Page.Strains => ModText.T("My Products"),
                Page.Cart => ModText.T("Cart"),
                Page.Receipt => ModText.T("Checkout"),
                Page.Samples => ModText.T("Register Sample"),
                Page.Product => ModText.T("Product Details"),
                Page.Orders => ModText.T("Orders & Pickups"),
                _ => ModText.T("Confirmation")
            };
            _cartNavigation = _cartBadge;
            if (_cartBadge != null)
            {
                _cartBadge.text = CartCountText(_cart.Values.Sum(l => l.Quantity));
                _cartBadge.color = UI.Green;
            }
        }

        /// <summary>
        /// One bottom tab with a label along the bottom edge and an icon above it; the active tab
        /// gets a dark green background, green text and a 2-unit green strip at its top edge.
        /// </summary>
        private void BottomTab(string title, SonPhoneSymbol symbol, Page page, bool active)
        {
            Button button = UI.Button(_navigation, title, () => Run(() => Go(page)),
                color: active ? new Color(.06f, .16f, .08f, 1f) : UI.HeaderSurface,
                height: 60f);
            Text label = button.GetComponentInChildren<Text>();
            label.resizeTextMaxSize = 13; label.fontSize = 13;
            label.color = active ? UI.Green : UI.Muted;
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = new Vector2(1, 0);
            label.rectTransform.offsetMin = new Vector2(2, 3);
            label.rectTransform.offsetMax = new Vector2(-2, 26);
            Image icon = Symbol(button.transform, symbol, 23f, label.color);
            Pin(icon.rectTransform, left: 24, bottom: 29, right: 24, top: 8);
            if (active)
            {
                RectTransform marker = UI.Panel("Active tab", button.transform, UI.Green);
                marker.anchorMin = new Vector2(0, 1);
                marker.anchorMax = Vector2.one;
                marker.offsetMin = new Vector2(0, -2);
                marker.offsetMax = Vector2.zero;
                // The marker ignores raycasts so clicks on the strip still reach the tab button
                // below it.
                marker.GetComponent<Image>().raycastTarget = false;
            }
        }

        /// <summary>
        /// Member dashboard: a banner over the login artwork, three shortcut tiles, the
        /// next-shipment summary (kept in `_dashboardEta` for the two-second refresh in Tick) and
        /// counts of registered strains, open pickups and active deliveries.
        /// </summary>
        private void Home()
        {
            RectTransform hero = UI.Panel("SON_Welcome", _body, UI.HeaderSurface);
            UI.Size(hero, 136f);
            RawImage artwork = UI.Rect("Network artwork", hero).gameObject.AddComponent<RawImage>();
            artwork.texture = UI.LoginBackground; artwork.raycastTarget = false;
            Pin(artwork.rectTransform, 0f, 0f, 0f, 0f);
            SonPhoneLayout.Crop crop = SonPhoneLayout.Cover(
                artwork.texture.width, artwork.texture.height,
                328f, 136f);
            // Setting the UV y to 1 minus the crop height anchors the crop at the top of the
            // texture, so the banner shows the artwork's upper band.
            artwork.uvRect = new Rect(crop.X, 1f - crop.Height, crop.Width, crop.Height);
            UI.Panel("Shade", hero, new Color(0f, .020f, .010f, .72f))
                .GetComponent<Image>().raycastTarget = false;
            Text welcome = UI.Label(hero, ModText.T("WELCOME BACK"), 25, UI.Ink,
                TextAnchor.MiddleLeft);
            welcome.fontStyle = FontStyle.Bold;
            Pin(welcome.rectTransform, 14f, 88f, 10f, 12f);
            Pin(UI.Label(hero, "Strain-O-Nator Network", 17, UI.Ink,
                TextAnchor.MiddleLeft).rectTransform, 14f, 61f, 10f, 47f);
            Pin(UI.Label(hero, ModText.T("Network connected"), 15, UI.Green,
                TextAnchor.MiddleLeft).rectTransform, 14f, 17f, 10f, 96f);
            RectTransform shortcuts = UI.Row(_body, 104f, 7f);
            Shortcut(shortcuts, ModText.T("Register\nSample"), SonPhoneSymbol.Flask,
                Page.Samples, UI.Cyan);
            Shortcut(shortcuts, ModText.T("Shop\nSupplies"), SonPhoneSymbol.Shop,
                Page.Shop, ShopTone);
            Shortcut(shortcuts, ModText.T("My\nProducts"), SonPhoneSymbol.Products,
                Page.Strains, ProductTone);

            UI.Line(_body, ModText.T("NEXT SHIPMENT"), 22f, 13, UI.Muted);
            RectTransform shipment = UI.Row(_body, 52f, 8f);
            Symbol(shipment, SonPhoneSymbol.Truck, 32f, UI.Green);
            _dashboardEta = UI.Line(shipment, DashboardSummary(), 52f, 16);
            UI.Button(_body, ModText.T("View Orders & Pickups"), () => Run(() => Go(Page.Orders)),
                height: 36f);

            Separator();
            UI.Line(_body, ModText.T("YOUR NETWORK"), 22f, 13, UI.Muted);
            RectTransform metrics = UI.Row(_body, 52f, 8f);
            Metric(metrics, StrainPersistence.Data.Registered.Count, ModText.T("Registered"), UI.Green);
            Metric(metrics, SonService.Save.Pickups.Count(p =>
                p.Status is SonPickupStatus.Scheduled or
                SonPickupStatus.Arrived or SonPickupStatus.Missed),
                ModText.T("Pickups"), new Color(.94f, .72f, .38f));
            Metric(metrics, SonService.Save.Deliveries.Count(SonShipping.Active),
                ModText.T("Orders"), new Color(.44f, .76f, .88f));
        }

        /// <summary>
        /// A tall shortcut tile with a bold label in its lower part, a large icon above it and a
        /// faint outline; clicking opens the given page.
        /// </summary>
        private void Shortcut(Transform parent, string title, SonPhoneSymbol symbol,
            Page page, Color tone)
        {
            Component button = UI.Button(parent, title, () => Run(() => Go(page)),
                color: tone, height: 104f);
            Text label = button.GetComponentInChildren<Text>();
            label.fontStyle = FontStyle.Bold; label.resizeTextMaxSize = 15;
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = new Vector2(1, 0);
            label.rectTransform.offsetMin = new Vector2(3, 8);
            label.rectTransform.offsetMax = new Vector2(-3f, 52f);
            Image icon = Symbol(button.transform, symbol, 35f);
            Pin(icon.rectTransform, left: 28, bottom: 54f, right: 28f, top: 15f);
            Outline outline = button.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(.4f, .6f, .47f, .5f);
            outline.effectDistance = new Vector2(1f, -1f);
        }

        /// <summary>
        /// A centred count over a label; counts are zero-padded to two digits, so 7 shows as "07".
        /// </summary>
        private static void Metric(Transform parent, int count, string label, Color color)
        {
            RectTransform block = UI.Column(parent, 0);
            block.Size(52f, flex: 1f);
            Text number = UI.Line(block, count.ToString("00"), 29f, 24, color);
            number.alignment = TextAnchor.MiddleCenter;
            number.fontStyle = FontStyle.Bold;
            UI.Line(block, label, 23f, 13, UI.Muted).alignment = TextAnchor.MiddleCenter;
        }

        /// <summary>
        /// Summarises the soonest shipment: the earliest active delivery and the earliest open
        /// pickup by arrival minute. The pickup is reported only when it arrives strictly earlier,
        /// so a tie goes to the delivery. A boxed delivery gets a fixed note instead of timing.
        /// </summary>
        private string DashboardSummary()
        {
            SonDelivery delivery = SonService.Save.Deliveries
                .Where(SonShipping.Active)
                .OrderBy(d => d.Visit.ArrivalMinute).FirstOrDefault();
            SonPickup pickup = SonService.Save.Pickups
                .Where(p => p.Status is SonPickupStatus.Scheduled or
                    SonPickupStatus.Arrived or SonPickupStatus.Missed)
                .OrderBy(p => p.Visit.ArrivalMinute).FirstOrDefault();
            if (delivery == null && pickup == null) return ModText.T("No active shipments");
            if (pickup != null && (delivery == null ||
                pickup.Visit.ArrivalMinute < delivery.Visit.ArrivalMinute))
                return ModText.T("Sample pickup\n") + VisitSummary(
                    pickup.Visit, pickup.Status == SonPickupStatus.Arrived,
                    pickup.ArrivalDelaySecondsRemaining);
            if (delivery.Status == SonDeliveryStatus.Boxed)
                return ModText.T(
                    "Prepaid cargo\nLeft in a box beside the delivery area");
            return ModText.T("Supply delivery\n") + VisitSummary(
                delivery.Visit, delivery.Status == SonDeliveryStatus.Arrived,
                delivery.ArrivalDelaySecondsRemaining);
        }

        /// <summary>
        /// Describes a visit from the game clock. Arrived shows the van present, at or past
        /// departure shows waiting for the next window, and before arrival shows the day and time.
        /// For example, now 1500 and arrival 2940 give day difference 2 - 1 = 1 and time 2940 mod
        /// 1440 = 60, so "Scheduled 01:00 tomorrow". Between arrival and departure the remaining
        /// wait in seconds is rounded up to minutes, at least 1, so 90 seconds shows 2 min.
        /// </summary>
        private static string VisitSummary(SonVisit visit, bool arrived, double wait)
        {
            if (arrived) return ModText.T("Van at your property");
            long nowMinute = SonService.GameMinute;
            if (nowMinute >= visit.DepartureMinute)
                return ModText.T("Awaiting next shipping window");
            if (nowMinute < visit.ArrivalMinute)
            {
                long days = visit.ArrivalMinute / 1440 - nowMinute / 1440;
                string day = days == 0 ? ModText.T(" today") :
                    days == 1 ? ModText.T(" tomorrow") :
                    ModText.F($" in {days} days");
                return ModText.F($"Scheduled {visit.ArrivalMinute % 1440 / 60:00}:{visit.ArrivalMinute % 60:00}") + day;
            }
            return wait > 0 ? ModText.T("Dispatch in about ") +
                Math.Max(1, (int)Math.Ceiling(wait / 60d)) + ModText.T(" min") :
                ModText.T("Dispatch pending");
        }

        /// <summary>
        /// Lists up to 20 deliveries and up to 20 pickups, open ones first and then newest arrival
        /// first. Each entry shows its order number, property name and status. The rows counter
        /// spans both lists, so the empty message appears only when neither has any entry.
        /// </summary>
        private void Orders()
        {
            UI.Line(_body, ModText.T("Orders & Pickups"));
            Dictionary<string, string> properties = SonService.Properties()
                .ToDictionary(p => p.Id, p => p.Name);
            int rows = 0;
            UI.Line(_body, ModText.T("RECENT DELIVERIES"), 26f, 13, UI.Muted);
            foreach (SonDelivery delivery in SonService.Save.Deliveries
                .OrderBy(d => !SonShipping.Active(d))
                .ThenByDescending(d => d.Visit.ArrivalMinute).Take(20))
            {
                UI.Line(_body, delivery.OrderNumber == null ? ModText.T("Supply delivery")
                    : ModText.T("Order ") + delivery.OrderNumber, 28f, 17);
                UI.Line(_body, properties.GetValueOrDefault(delivery.PropertyId,
                    ModText.T("Property unavailable")), 24f, 14, UI.Muted);
                UI.Line(_body, delivery.Status == SonDeliveryStatus.Complete ?
                    ModText.T("Collected") : !SonShipping.Active(delivery) ? ModText.T("Cancelled") : delivery.Status == SonDeliveryStatus.Boxed ?
                    ModText.T("Left in a box beside the delivery area") :
                    VisitSummary(delivery.Visit,
                        delivery.Status == SonDeliveryStatus.Arrived,
                        delivery.ArrivalDelaySecondsRemaining), 46f, 16, UI.Green);
                Separator(); rows++;
            }

            UI.Line(_body, ModText.T("RECENT PICKUPS"), 26f, 13, UI.Muted);
            foreach (SonPickup pickup in SonService.Save.Pickups
                .OrderBy(p => p.Status is SonPickupStatus.Complete or SonPickupStatus.Cancelled)
                .ThenByDescending(p => p.Visit.ArrivalMinute).Take(20))
            {
                UI.Line(_body, pickup.OrderNumber == null ? ModText.T("Sample pickup")
                    : ModText.T("Pickup ") + pickup.OrderNumber, 28f, 17);
                UI.Line(_body, properties.GetValueOrDefault(pickup.PropertyId,
                    ModText.T("Property unavailable")), 24f, 14, UI.Muted);
                UI.Line(_body, pickup.Status == SonPickupStatus.Complete ?
                    ModText.T("Collection complete") : pickup.Status == SonPickupStatus.Cancelled ?
                    ModText.T("Cancelled") : VisitSummary(
                        pickup.Visit, pickup.Status == SonPickupStatus.Arrived,
                        pickup.ArrivalDelaySecondsRemaining), 46f, 16, UI.Green);
                Separator(); rows++;
            }
            if (rows == 0) UI.Line(_body, ModText.T("No orders or pickups yet."), 50f, 17, UI.Muted);
        }
    }
}
