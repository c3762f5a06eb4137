// Stand-in for S1API.PhoneApp.PhoneApp: a mod phone app with a home-screen icon and a panel under the phone that opens and closes.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.UI;

namespace S1API.PhoneApp
{
    public abstract class PhoneApp
    {
        private GameObject _container;
        private Button _icon;
        private GameInput.ExitDelegate _exit;
        private Phone _phone;
        private Il2CppSystem.Action _phoneClosed;
        private bool _open;

        protected abstract string AppName { get; }
        protected abstract string AppTitle { get; }
        protected abstract string IconLabel { get; }
        protected abstract string IconFileName { get; }
        protected virtual Sprite IconSprite => null;
        protected virtual EOrientation Orientation => EOrientation.Horizontal;

        protected virtual void OnCreated()
        {
        }

        protected abstract void OnCreatedUI(GameObject container);

        protected virtual void OnPhoneClosed()
        {
        }

        protected virtual void OnDestroyed()
        {
            if (_exit != null) GameInput.DeregisterExitListener(_exit);
            if (_phone != null && _phoneClosed != null) _phone.onPhoneClosed -= _phoneClosed;
            _exit = null;
            _phone = null;
            _phoneClosed = null;
            _open = false;
        }

        public virtual void Exit(ExitAction exit)
        {
            if (exit.Used || !_open) return;
            exit.Used = true;
            CloseApp();
        }

        public bool IsOpen() => _open && _container != null && _container.activeSelf;

        public void OpenApp()
        {
            if (_container == null && !InstallUI()) return;
            _container.SetActive(true);
            _open = true;
            Phone phone = PlayerSingleton<Phone>.Instance;
            if (phone != null && !phone.IsOpen) phone.SetIsOpen(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseApp()
        {
            _open = false;
            if (_container != null) _container.SetActive(false);
        }

        internal void Create()
        {
            OnCreated();
        }

        internal bool InstallUI()
        {
            if (_container != null) return true;
            Phone phone = PlayerSingleton<Phone>.Instance;
            HomeScreen home = PlayerSingleton<HomeScreen>.Instance;
            if (phone == null || home == null) return false;

            var panel = new GameObject(AppTitle);
            RectTransform panelRect = panel.AddComponent<RectTransform>();
            panelRect.SetParent(phone.transform, false);
            var container = new GameObject("Container");
            RectTransform containerRect = container.AddComponent<RectTransform>();
            containerRect.SetParent(panelRect, false);
            containerRect.anchorMin = Vector2.zero;
            containerRect.anchorMax = Vector2.one;
            containerRect.offsetMin = Vector2.zero;
            containerRect.offsetMax = Vector2.zero;
            _container = container;

            var iconObject = new GameObject(AppName);
            iconObject.AddComponent<RectTransform>().SetParent(home.transform, false);
            Image image = iconObject.AddComponent<Image>();
            image.sprite = IconSprite ?? LoadIcon();
            _icon = iconObject.AddComponent<Button>();
            _icon.onClick.AddListener(new UnityEngine.Events.UnityAction(OpenApp));
            var label = new GameObject("Label");
            label.AddComponent<RectTransform>().SetParent(iconObject.transform, false);
            label.AddComponent<Text>().text = IconLabel;
            home.appIcons?.Add(_icon);

            _exit = new GameInput.ExitDelegate(Exit);
            GameInput.RegisterExitListener(_exit, 1);
            _phone = phone;
            _phoneClosed = new Il2CppSystem.Action(PhoneClosed);
            phone.onPhoneClosed += _phoneClosed;
            OnCreatedUI(_container);
            _container.SetActive(false);
            return true;
        }

        private Sprite LoadIcon()
        {
            if (string.IsNullOrEmpty(IconFileName)) return null;
            string folder = System.IO.Path.GetDirectoryName(GetType().Assembly.Location) ?? "";
            string path = System.IO.Path.Combine(folder, IconFileName);
            if (!System.IO.File.Exists(path)) return null;
            var texture = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(texture, System.IO.File.ReadAllBytes(path))) return null;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        internal void PhoneClosed()
        {
            if (!_open) return;
            CloseApp();
            OnPhoneClosed();
        }

        internal void Destroy()
        {
            OnDestroyed();
            if (_icon != null)
            {
                PlayerSingleton<HomeScreen>.Instance?.appIcons?.Remove(_icon);
                UnityEngine.Object.Destroy(_icon.gameObject);
            }
            if (_container != null) UnityEngine.Object.Destroy(_container.transform.parent.gameObject);
            _icon = null;
            _container = null;
        }
    }
}
