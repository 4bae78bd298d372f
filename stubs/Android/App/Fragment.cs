// Stand-in for Android.App fragments: a FragmentManager per activity that adds fragments by tag
// when a transaction is committed (on the UI thread, as Android does).
using System.Collections.Generic;
using Android.Host;
using Android.OS;

namespace Android.App
{
    public class Fragment
    {
        public Fragment()
        {
        }

        public Activity Activity { get; internal set; }
        public string Tag { get; internal set; }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }
    }

    public class FragmentManager
    {
        readonly Activity activity;
        readonly List<Fragment> added = new List<Fragment>();

        internal FragmentManager(Activity activity)
        {
            this.activity = activity;
        }

        public virtual Fragment FindFragmentByTag(string tag)
        {
            return added.Find(f => f.Tag == tag);
        }

        public virtual FragmentTransaction BeginTransaction()
        {
            return new FragmentTransaction(this);
        }

        internal void Attach(Fragment fragment, string tag)
        {
            fragment.Activity = activity;
            fragment.Tag = tag;
            added.Add(fragment);
            fragment.OnCreate(null);
        }
    }

    public class FragmentTransaction
    {
        readonly FragmentManager manager;
        readonly List<KeyValuePair<Fragment, string>> adds = new List<KeyValuePair<Fragment, string>>();

        internal FragmentTransaction(FragmentManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// containerViewId is ignored; Android shows the fragment's view in that container.
        /// </summary>
        public virtual FragmentTransaction Add(int containerViewId, Fragment fragment, string tag)
        {
            adds.Add(new KeyValuePair<Fragment, string>(fragment, tag));
            return this;
        }

        public virtual int Commit()
        {
            Phone.RunOnUi(() => adds.ForEach(a => manager.Attach(a.Key, a.Value)));
            // Always 0 here; Android returns a negative number unless the transaction was added to
            // the back stack.
            return 0;
        }
    }
}
