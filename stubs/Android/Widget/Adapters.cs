// Stand-in for Android's adapters and adapter views: ListView and Spinner materialise one row
// view per item (GetView(position, null, this)) when the adapter is set and on
// NotifyDataSetChanged; the rows are the view's children. A ListView whose adapter's count changed
// without NotifyDataSetChanged throws at the device's next layout pass, as on Android.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Host;
using Android.Views;

namespace Android.Widget
{
    public abstract class BaseAdapter
    {
        readonly List<AdapterView> observers = new List<AdapterView>();

        protected BaseAdapter()
        {
        }

        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public void NotifyDataSetChanged()
        {
            foreach (var v in observers.ToArray())
                v.Refresh();
        }

        internal void Observe(AdapterView view, bool on)
        {
            observers.Remove(view);
            if (on)
                observers.Add(view);
        }
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        protected BaseAdapter()
        {
        }

        public abstract T this[int position] { get; }
    }

    /// <summary>Rows are the layout textViewResourceId (a TextView) showing item.ToString().</summary>
    public class ArrayAdapter<T> : BaseAdapter<T>
    {
        readonly Context context;
        readonly int resource;
        readonly List<T> objects;

        public ArrayAdapter(Context context, int textViewResourceId, T[] objects)
        {
            this.context = context;
            resource = textViewResourceId;
            this.objects = new List<T>(objects);
        }

        public override int Count
        {
            get { return objects.Count; }
        }

        public override T this[int position]
        {
            get { return objects[position]; }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Ignored here; Android inflates this layout for the Spinner's drop-down rows.
        /// </summary>
        public void SetDropDownViewResource(int resource)
        {
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? AppResources.Inflate(resource, context);
            if (!(view is TextView text))
                throw new InvalidOperationException("ArrayAdapter requires the resource ID to be a TextView");
            text.Text = Convert.ToString(objects[position]);
            return view;
        }
    }

    public abstract class AdapterView : ViewGroup
    {
        BaseAdapter adapter;

        protected AdapterView(Context context) : base(context)
        {
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public int SelectedItemPosition { get; private set; } = -1;

        public BaseAdapter Adapter
        {
            get { return adapter; }
            set
            {
                adapter?.Observe(this, false);
                adapter = value;
                adapter?.Observe(this, true);
                SelectedItemPosition = -1;
                Refresh();
            }
        }

        internal virtual void Refresh()
        {
            RemoveAllViews();
            int count = adapter?.Count ?? 0;
            for (int i = 0; i < count; i++)
                AddView(adapter.GetView(i, null, this));
        }

        /// <summary>Clicks row position, as a tap on it does.</summary>
        public bool PerformItemClick(View view, int position, long id)
        {
            var click = ItemClick;
            click?.Invoke(this, new ItemClickEventArgs(this, view, position, id));
            return click != null;
        }

        /// <summary>
        /// ItemSelected is raised synchronously within this call; Android's Spinner delivers it
        /// only after its next layout pass.
        /// </summary>
        public void SetSelection(int position)
        {
            if (position == SelectedItemPosition)
                return;
            SelectedItemPosition = position;
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, GetChildAt(position), position, adapter.GetItemId(position)));
        }

        public class ItemClickEventArgs : EventArgs
        {
            /// <summary>
            /// Only the position is kept; the library's event args also expose Parent, View and Id.
            /// </summary>
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Position = position;
            }

            public int Position { get; }
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id)
            {
                Position = position;
            }

            public int Position { get; }
        }
    }

    public class ListView : AdapterView
    {
        public ListView(Context context) : base(context)
        {
        }

        /// <summary>A layout pass: a count changed without NotifyDataSetChanged throws, as ListView.layoutChildren does.</summary>
        internal void Layout()
        {
            if (Adapter != null && Adapter.Count != ChildCount)
                throw new InvalidOperationException("The content of the adapter has changed but ListView did not receive a notification. "
                    + "Make sure the content of your adapter is not modified from a background thread, but only from the UI thread.");
        }
    }

    /// <summary>Selects item 0 once items arrive, raising ItemSelected later on the UI thread, as Android does.</summary>
    public class Spinner : AdapterView
    {
        public Spinner(Context context) : base(context)
        {
        }

        internal override void Refresh()
        {
            base.Refresh();
            if (SelectedItemPosition == -1 && ChildCount > 0)
                Phone.RunOnUi(() =>
                {
                    if (SelectedItemPosition == -1 && ChildCount > 0)
                        SetSelection(0);
                });
        }
    }
}
