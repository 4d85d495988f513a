// Small working replacement of the NativeUI menu library, written for this project: menus, items,
// checkboxes, navigation by the game's menu controls, the events the scripts subscribe to, and drawing
// of the visible menu as text lines through the game stand-in. Only the members the scripts call.
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;

namespace NativeUI
{
    public delegate void ItemSelectEvent(UIMenu sender, UIMenuItem selectedItem, int index);
    public delegate void CheckboxChangeEvent(UIMenu sender, UIMenuCheckboxItem checkboxItem, bool Checked);
    public delegate void MenuOpenEvent(UIMenu sender);
    public delegate void ItemActivatedEvent(UIMenu sender, UIMenuItem selectedItem);
    public delegate void ItemCheckboxEvent(UIMenuCheckboxItem sender, bool Checked);

    /// <summary>Keeps the menus; handles and draws the one visible menu each frame.</summary>
    public class MenuPool
    {
        private readonly List<UIMenu> menus = new List<UIMenu>();

        public void Add(UIMenu menu)
        {
            menus.Add(menu);
        }

        /// <summary>The pool's own list of menus.</summary>
        public List<UIMenu> ToList() => menus;

        /// <summary>Adds an item to the parent and a new menu (in this pool) opened by that item.</summary>
        public UIMenu AddSubMenu(UIMenu parent, string text, string description)
        {
            var item = new UIMenuItem(text, description);
            parent.AddItem(item);
            var menu = new UIMenu(text, description);
            Add(menu);
            parent.BindMenuToItem(menu, item);
            return menu;
        }

        public void CloseAllMenus()
        {
            foreach (var m in menus) m.Visible = false;
        }

        /// <summary>
        /// At most one menu is shown: when several are visible the one opened last stays and the
        /// others are hidden. That menu reads the menu controls, then the visible menu is drawn.
        /// </summary>
        public void ProcessMenus()
        {
            UIMenu top = TopMenu();
            if (top == null) return;
            foreach (var m in menus)
                if (m != top && m.Visible) m.Visible = false;
            top.ProcessControls();
            top = TopMenu();
            if (top != null) top.Draw();
        }

        private UIMenu TopMenu()
        {
            UIMenu top = null;
            foreach (var m in menus)
                if (m.Visible && (top == null || m.OpenedAt > top.OpenedAt)) top = m;
            return top;
        }
    }

    /// <summary>Banner of a menu: a plain rectangle, only stored.</summary>
    public class UIResRectangle
    {
        internal Point Position;
        internal Size Size;
        internal Color Color;

        public UIResRectangle(Point pos, Size size, Color color)
        {
            Position = pos;
            Size = size;
            Color = color;
        }
    }

    public class UIMenu
    {
        private static int openCounter;

        internal readonly string Title;
        internal readonly string Subtitle;
        internal readonly List<UIMenuItem> Items = new List<UIMenuItem>();
        internal UIMenu Parent;
        internal UIResRectangle Banner;
        internal int OpenedAt;
        private int index;
        private bool visible;
        private bool opening;

        public event ItemSelectEvent OnItemSelect;
        public event CheckboxChangeEvent OnCheckboxChange;
        public event MenuOpenEvent OnMenuOpen;

        public UIMenu(string title, string subtitle)
        {
            Title = title;
            Subtitle = subtitle;
        }

        /// <summary>Items bound to the menus they open.</summary>
        public Dictionary<UIMenuItem, UIMenu> Children { get; } = new Dictionary<UIMenuItem, UIMenu>();

        /// <summary>The item of the parent menu that opens this one.</summary>
        public UIMenuItem ParentItem { get; private set; }

        /// <summary>
        /// Setting true on a hidden menu opens it and raises OnMenuOpen (so false then true re-opens).
        /// Sets made by an OnMenuOpen handler on its own menu are ignored: the menu stays open.
        /// </summary>
        public bool Visible
        {
            get { return visible; }
            set
            {
                if (opening || value == visible) return;
                visible = value;
                if (!value) return;
                OpenedAt = ++openCounter;
                opening = true;
                try { OnMenuOpen?.Invoke(this); }
                finally { opening = false; }
            }
        }

        public void AddItem(UIMenuItem item)
        {
            Items.Add(item);
        }

        public void BindMenuToItem(UIMenu menuToBind, UIMenuItem itemToBindTo)
        {
            Children[itemToBindTo] = menuToBind;
            menuToBind.Parent = this;
            menuToBind.ParentItem = itemToBindTo;
        }

        public void RefreshIndex()
        {
            index = 0;
        }

        public void Clear()
        {
            Items.Clear();
            Children.Clear();
        }

        public void SetBannerType(UIResRectangle rectangle)
        {
            Banner = rectangle;
        }

        private int Selected()
        {
            if (Items.Count == 0) return -1;
            if (index >= Items.Count || index < 0) index = Items.Count - 1;
            return index;
        }

        /// <summary>Up/down move the selection (wrapping), accept uses the item, cancel goes back.</summary>
        internal void ProcessControls()
        {
            int sel = Selected();
            if (Game.IsControlJustPressed(GTA.Control.FrontendUp))
            {
                if (sel >= 0) index = (sel + Items.Count - 1) % Items.Count;
            }
            else if (Game.IsControlJustPressed(GTA.Control.FrontendDown))
            {
                if (sel >= 0) index = (sel + 1) % Items.Count;
            }
            else if (Game.IsControlJustPressed(GTA.Control.FrontendAccept))
            {
                if (sel >= 0) Accept(Items[sel], sel);
            }
            else if (Game.IsControlJustPressed(GTA.Control.FrontendCancel))
            {
                Visible = false;
                if (Parent != null) Parent.Visible = true;
            }
        }

        private void Accept(UIMenuItem item, int sel)
        {
            if (!item.Enabled) return;
            var checkbox = item as UIMenuCheckboxItem;
            if (checkbox != null)
            {
                checkbox.Checked = !checkbox.Checked;
                checkbox.RaiseCheckboxEvent();
                OnCheckboxChange?.Invoke(this, checkbox, checkbox.Checked);
                return;
            }
            item.RaiseActivated(this);
            OnItemSelect?.Invoke(this, item, sel);
            // A handler that hid this menu (or closed all menus) keeps it that way.
            UIMenu child;
            if (visible && Children.TryGetValue(item, out child))
            {
                Visible = false;
                child.Parent = this;
                child.ParentItem = item;
                child.Visible = true;
            }
        }

        /// <summary>Draws title, subtitle, one line per item and the selected item's description.</summary>
        internal void Draw()
        {
            const float x = 40f;
            float y = 40f;
            Line(Title, x, y, 0.7f, Color.White);
            y += 40f;
            Line(Subtitle, x, y, 0.35f, Color.White);
            y += 30f;
            int sel = Selected();
            for (int i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                string text = (i == sel ? "> " : "  ") + item.Text;
                if (!string.IsNullOrEmpty(item.RightLabel)) text += "  " + item.RightLabel;
                var checkbox = item as UIMenuCheckboxItem;
                if (checkbox != null) text += checkbox.Checked ? "  [x]" : "  [ ]";
                if (!item.Enabled) text += "  (disabled)";
                Line(text, x, y, 0.35f, i == sel ? item.HighlightedForeColor : item.ForeColor);
                y += 28f;
            }
            if (sel >= 0 && !string.IsNullOrEmpty(Items[sel].Description))
                Line(Items[sel].Description, x, y + 8f, 0.35f, Color.White);
        }

        private static void Line(string text, float x, float y, float scale, Color color)
        {
            new GTA.UI.TextElement(text ?? "", new PointF(x, y), scale, color, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Left).Draw();
        }
    }

    public class UIMenuItem
    {
        public enum BadgeStyle
        {
            None
        }

        internal string RightLabel;
        internal BadgeStyle LeftBadge;
        internal BadgeStyle RightBadge;

        public event ItemActivatedEvent Activated;

        public UIMenuItem(string text) : this(text, "")
        {
        }

        public UIMenuItem(string text, string description)
        {
            Text = text;
            Description = description;
        }

        public string Text { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public Color ForeColor { get; set; } = Color.WhiteSmoke;
        public Color HighlightedForeColor { get; set; } = Color.Black;

        public void SetRightLabel(string text)
        {
            RightLabel = text;
        }

        public void SetLeftBadge(BadgeStyle badge)
        {
            LeftBadge = badge;
        }

        public void SetRightBadge(BadgeStyle badge)
        {
            RightBadge = badge;
        }

        internal void RaiseActivated(UIMenu sender)
        {
            Activated?.Invoke(sender, this);
        }
    }

    public class UIMenuCheckboxItem : UIMenuItem
    {
        internal bool Checked;

        public event ItemCheckboxEvent CheckboxEvent;

        public UIMenuCheckboxItem(string text, bool check, string description) : base(text, description)
        {
            Checked = check;
        }

        internal void RaiseCheckboxEvent()
        {
            CheckboxEvent?.Invoke(this, Checked);
        }
    }
}
