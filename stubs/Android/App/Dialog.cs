// Stand-in for Android.App.Dialog and AlertDialog(+Builder): Show prints one line
// `dialog: <title - message> [0] A [1] B ...` and makes it the open dialog; choosing an item or
// button (numbered items first, then positive, negative, neutral) dismisses it and fires the
// handler with Which = item index or -1/-2/-3. Back dismisses a dialog unless it is not cancelable.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Host;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public class Dialog
    {
        public Dialog(Context context)
        {
            // Any context is accepted here, leaving Owner null when it is not an activity. Android
            // throws BadTokenException when such a dialog is shown.
            Owner = context as Activity;
        }

        internal Activity Owner { get; }

        public Window Window { get; } = new Window();

        public bool IsShowing { get; private set; }

        /// <summary>False: Back leaves the dialog open.</summary>
        internal bool Cancelable { get; set; } = true;

        public virtual void Show()
        {
            IsShowing = true;
            Phone.Shown(this);
        }

        public void Dismiss()
        {
            IsShowing = false;
            Phone.Dismissed(this);
        }
    }

    public class AlertDialog : Dialog
    {
        internal View CustomTitle;
        internal string Title;
        internal string Message;
        internal View View;
        internal string[] Items;
        internal EventHandler<DialogClickEventArgs> ItemHandler;
        readonly SortedDictionary<int, KeyValuePair<Button, EventHandler<DialogClickEventArgs>>> buttons =
            new SortedDictionary<int, KeyValuePair<Button, EventHandler<DialogClickEventArgs>>>(Comparer<int>.Create((a, b) => b.CompareTo(a)));

        AlertDialog(Context context) : base(context)
        {
        }

        public void SetTitle(string title)
        {
            Title = title;
        }

        public void SetMessage(string message)
        {
            Message = message;
        }

        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler)
        {
            SetButton((int)DialogButtonType.Positive, text, handler);
        }

        void SetButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
        {
            var button = new Button(Application.Context) { Text = text };
            buttons[which] = new KeyValuePair<Button, EventHandler<DialogClickEventArgs>>(button, handler);
        }

        /// <summary>The button view for -1/-2/-3 (null when the dialog has none).</summary>
        public Button GetButton(int whichButton)
        {
            return buttons.TryGetValue(whichButton, out var b) ? b.Key : null;
        }

        /// <summary>What the screen shows: title and/or message.</summary>
        internal string Heading
        {
            get
            {
                var title = (CustomTitle as TextView)?.Text ?? Title;
                return string.Join(" - ", new[] { title, Message }.Where(s => !string.IsNullOrEmpty(s)));
            }
        }

        /// <summary>The numbered choices: items, then buttons (positive, negative, neutral).</summary>
        internal List<KeyValuePair<int, string>> Choices
        {
            get
            {
                var list = (Items ?? new string[0]).Select((s, i) => new KeyValuePair<int, string>(i, s)).ToList();
                list.AddRange(buttons.Select(b => new KeyValuePair<int, string>(b.Key, b.Value.Key.Text)));
                return list;
            }
        }

        public override void Show()
        {
            base.Show();
            var choices = Choices.Select((c, i) => " [" + i + "] " + c.Value);
            Phone.Print("dialog: " + Heading + string.Concat(choices));
        }

        /// <summary>Chooses choice n (as numbered in Choices): dismisses, then fires the handler.</summary>
        internal void Choose(int n)
        {
            var choice = Choices[n];
            // Dismissal comes before the handler in this stub, so IsShowing is already false
            // inside it. Android runs a button or item listener first and dismisses afterwards.
            Dismiss();
            var handler = choice.Key >= 0 ? ItemHandler : buttons[choice.Key].Value;
            handler?.Invoke(this, new DialogClickEventArgs(choice.Key));
        }

        public class Builder
        {
            readonly AlertDialog dialog;

            public Builder(Context context)
            {
                dialog = new AlertDialog(context);
            }

            public Builder SetCustomTitle(View customTitleView)
            {
                dialog.CustomTitle = customTitleView;
                return this;
            }

            public Builder SetMessage(string message)
            {
                dialog.Message = message;
                return this;
            }

            public Builder SetView(View view)
            {
                dialog.View = view;
                return this;
            }

            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.Items = items;
                dialog.ItemHandler = handler;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.SetButton((int)DialogButtonType.Positive, text, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.SetButton((int)DialogButtonType.Negative, text, handler);
                return this;
            }

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.SetButton((int)DialogButtonType.Neutral, text, handler);
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                dialog.Cancelable = cancelable;
                return this;
            }

            /// <summary>
            /// Returns the single dialog made in the constructor, so repeated Create or Show calls
            /// give the same object. Android's builder makes a new AlertDialog on each call.
            /// </summary>
            public AlertDialog Create()
            {
                return dialog;
            }

            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }
        }
    }
}
