/*
 * Shows an airline's routes in three tabs: routes that still have flights left this week, flights
 * already flown on routes this week, and route management, which only owners see. OnCreate reads
 * the airline, the plane in use, the owner and cargo flags and the rating from the intent, binds
 * one adapter to each of three lists, and queues FetchRoutes on a thread-pool thread. FetchRoutes
 * queries the Azure tables for planes, routes and this week's flights, works out the remaining
 * flights per route, and refills the lists on the UI thread. The adapters read the activity's
 * AllPlanes to name each row's plane. Adding, editing and deleting go through a dialog that calls
 * SaveRoute or DeleteRoute, and both queue FetchRoutes again. Starting a flight opens one of two
 * flight-time activities, passing the route as JSON when one was picked.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Net;
using System.Net.Http;
using Android.Content.PM;
using System.Collections.Generic;
using System.Linq;
using WelteRel.Models;
using Android.Graphics;
using WelteRel.Helpers;
using Org.Json;
using Newtonsoft.Json;
using Android.Views;


namespace WelteRel
{	
	[Activity (Label = "RouteSelectionActivity",ScreenOrientation = ScreenOrientation.SensorLandscape)]			
	public class RouteSelectionActivity : Activity
	{
		
		/// <summary>
		/// Passed on unchanged to the flight-time activity; OnCreate overwrites it with the
		/// "AirlineRating" extra, which is null if the extra is absent.
		/// </summary>
		string _rating = "0";
		#region tables
		/// <summary>
		/// Tab buttons and the bar image shown under the selected tab; SwitchToTab keeps exactly
		/// one bar visible.
		/// </summary>
		Button tab1;
		Button tab2;
		Button tab3;
		ImageView bar1;
		ImageView bar2;
		ImageView bar3;

		/// <summary>
		/// spinner is a layout used as a loading overlay, shown while FetchRoutes or SaveRoute is
		/// working.
		/// </summary>
		LinearLayout spinner, linearAvailable, linearComplete, linearManage;

		ListView tableManage, tableSelect, tableComplete;
		/// <summary>
		/// Row model for the available and manage tabs; RemainingFlights is only filled for rows of
		/// the available tab.
		/// </summary>
		public class CustomTableCell
		{
			public string Title { get; set; }
			public string Subtitle { get; set; }
			public int RemainingFlights { get; set; }
			public Route RouteDetails { get; set; }
		}
		/// <summary>
		/// Row model for the completed tab: one row per flight, with fields copied from the route
		/// the flight belongs to.
		/// </summary>
		public class CompleteTableCell
		{
			public string Title { get; set; }
			public string Subtitle { get; set; }	
			public int Frequency { get; set; }
			public int RemainingFlights { get; set; }
			public string RouteId { get; set; }
			public string PlaneId { get; set; }
			public string StartICAO { get; set; }
			public string EndICAO { get; set; }		
			public Flight FlightDetails { get; set; }
		}
		/// <summary>
		/// FetchRoutes replaces these with sorted lists and hands the same instances to the
		/// adapters, so the click handlers index rows in the order they are displayed.
		/// </summary>
		List<CustomTableCell> ManageTableItems;
		List<CustomTableCell> TableSelectItems;
		List<CompleteTableCell> TableCompleteItems;
		/// <summary>
		/// BtStart_Click asks for confirmation while this is empty.
		/// </summary>
		private string selectedRouteId = "";


		/// <summary>
		/// Adapter for the available tab; it keeps a reference to the list it was given until
		/// UpdateList swaps it.
		/// </summary>
		public class SelectListAdapter : BaseAdapter<CustomTableCell>
		{
			private RouteSelectionActivity context;
			private List<CustomTableCell> list;


			public SelectListAdapter(RouteSelectionActivity _context, List<CustomTableCell> _list) : base()
			{
				this.context = _context;
				this.list = _list;
			}
			public void UpdateList(List<CustomTableCell> _list)
			{
				this.list = _list;
				NotifyDataSetChanged();

			}
			/// <summary>
			/// Ids are just positions, so they change whenever the list is reloaded or re-sorted.
			/// </summary>
			public override long GetItemId(int position)
			{
				return position;
			}

			public override CustomTableCell this[int index]
			{
				get { return list[index]; }
			}

			public override int Count
			{
				get { return list.Count; }
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var view = convertView;
				var item = this[position];

				// Every call inflates a new row, so the side panel hidden below on one row never
				// carries over to another.
				view = context.LayoutInflater.Inflate(Resource.Layout.RouteSelectionSelectItemLayout, parent, false);

				// The route's plane may be missing from AllPlanes, which holds only planes matching
				// the current cargo setting; the plane name is then left blank.
				string planeName = context.AllPlanes.Where(x => x.Id == item.RouteDetails.PlaneId).FirstOrDefault()?.Name;

				// Only the first row keeps the side panel.
				if (position != 0)
				{
					view.FindViewById<LinearLayout>(Resource.Id.side).Visibility = ViewStates.Gone;
				}
				view.FindViewById<TextView>(Resource.Id.title).Text = item.Title;
				view.FindViewById<TextView>(Resource.Id.subtitle).Text = planeName;
				// Shows remaining against weekly frequency, e.g. 2 remaining on a route flown 5
				// times a week reads "2 of 5".
				view.FindViewById<TextView>(Resource.Id.RemainingFlights).Text = item.RemainingFlights + " of " + item.RouteDetails.Frequency.ToString();

				return view;

			}

		}

		/// <summary>
		/// Adapter for the completed tab, one row per flight flown this week.
		/// </summary>
		public class CompleteListAdapter : BaseAdapter<CompleteTableCell>
		{
			private RouteSelectionActivity context;
			private List<CompleteTableCell> list;


			public CompleteListAdapter(RouteSelectionActivity _context, List<CompleteTableCell> _list) : base()
			{
				this.context = _context;
				this.list = _list;
			}
			public void UpdateList(List<CompleteTableCell> _list)
			{
				this.list = _list;
				NotifyDataSetChanged();

			}
			public override long GetItemId(int position)
			{
				return position;
			}

			public override CompleteTableCell this[int index]
			{
				get { return list[index]; }
			}

			public override int Count
			{
				get { return list.Count; }
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var view = convertView;
				var item = this[position];

				view = context.LayoutInflater.Inflate(Resource.Layout.RouteSelectionCompleteItemLayout, parent, false);
				// PlaneId was copied from the route; a plane outside AllPlanes leaves the subtitle
				// blank.
				string planeName = context.AllPlanes.Where(x => x.Id == item.PlaneId).FirstOrDefault()?.Name;
				// "ddd" gives the abbreviated weekday name in the current culture, e.g. "Mon".
				view.FindViewById<TextView>(Resource.Id.day).Text = item.FlightDetails.FlightDate.ToString("ddd");
				view.FindViewById<TextView>(Resource.Id.title).Text = item.Title;
				view.FindViewById<TextView>(Resource.Id.subtitle).Text = planeName;
				view.FindViewById<TextView>(Resource.Id.user).Text = item.FlightDetails.UserId;
				if (position != 0)
				{
					view.FindViewById<LinearLayout>(Resource.Id.side).Visibility = ViewStates.Gone;
				}
				return view;

			}

		}
		#endregion

		#region manage tab
		/// <summary>
		/// Adapter for the manage tab; like the available tab, but shows the weekly frequency
		/// instead of remaining flights.
		/// </summary>
		public class ManageListAdapter : BaseAdapter<CustomTableCell>
		{
			private RouteSelectionActivity context;
			private List<CustomTableCell> list;


			public ManageListAdapter(RouteSelectionActivity _context, List<CustomTableCell> _list) : base()
			{
				this.context = _context;
				this.list = _list;
			}
			public void UpdateList(List<CustomTableCell> _list)
			{
				this.list = _list;
				NotifyDataSetChanged();

			}
			public override long GetItemId(int position)
			{
				return position;
			}

			public override CustomTableCell this[int index]
			{
				get { return list[index]; }
			}

			public override int Count
			{
				get { return list.Count; }
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var view = convertView;
				var item = this[position];

				view = context.LayoutInflater.Inflate(Resource.Layout.RouteSelectionManageItemLayout, parent, false);
				string planeName = context.AllPlanes.Where(x => x.Id == item.RouteDetails.PlaneId).FirstOrDefault()?.Name;

				view.FindViewById<TextView>(Resource.Id.title).Text = item.Title;
				view.FindViewById<TextView>(Resource.Id.subtitle).Text = planeName;
				view.FindViewById<TextView>(Resource.Id.Frequency).Text = item.RouteDetails.Frequency.ToString();
				if (position != 0)
				{
					view.FindViewById<LinearLayout>(Resource.Id.side).Visibility = ViewStates.Gone;
				}
				return view;

			}

		}
		#endregion

		#region add tab
		/// <summary>
		/// UserPlanes holds the planes from AllPlanes that the airline owns and has not sold; it
		/// feeds the plane dropdown in the route dialog.
		/// </summary>
		List<Plane> UserPlanes;
		/// <summary>
		/// The plane catalogue filtered by the cargo flag and sorted by name; all three adapters
		/// read it to name planes.
		/// </summary>
		List<Plane> AllPlanes;
		#endregion


		/// <summary>
		/// database 
		/// </summary>
		List<Flight> Flights;
		/// <summary>
		/// Both come from JSON intent extras; _plane is the plane in use, and the available tab
		/// only accepts routes assigned to it.
		/// </summary>
		Airline _airline;
		Plane _plane;
		/// <summary>
		/// _isOwner controls whether the manage tab appears; _showCargo filters the catalogue and
		/// forces the no-purchase flight activity.
		/// </summary>
		bool _isOwner;
		bool _showCargo;
		





		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// Set before any Helper call below so those calls have this activity as their context.
			Helper.context = this;
			SetContentView(Resource.Layout.RouteSelectionActivity);

			ImageView img_bg = FindViewById<ImageView>(Resource.Id.img_bg);
			Helper.SetBackgroundImage(this.WindowManager.DefaultDisplay, img_bg, Resources);
			var font = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
			// The airline and plane arrive as JSON strings and are rebuilt here.
			_airline = JsonConvert.DeserializeObject<Airline>(Intent.GetStringExtra("Airline"));
			_plane = JsonConvert.DeserializeObject<Plane>(Intent.GetStringExtra("SelectedPlane"));
			_isOwner = Intent.GetBooleanExtra("isOwner", false);
			_rating = Intent.GetStringExtra("AirlineRating");
			_showCargo = Intent.GetBooleanExtra("isCargo", false);
			var titleLabel = FindViewById<TextView>(Resource.Id.BtnChangePlane);
			titleLabel.Typeface = font;
			spinner = FindViewById<LinearLayout>(Resource.Id.spinner);

			tableSelect = FindViewById<ListView>(Resource.Id.tableSelect);
			tableComplete = FindViewById<ListView>(Resource.Id.tableComplete);
			tableManage = FindViewById<ListView>(Resource.Id.tableManage);

			linearAvailable = FindViewById<LinearLayout>(Resource.Id.linearAvailable);
			linearComplete = FindViewById<LinearLayout>(Resource.Id.linearComplete);
			linearManage = FindViewById<LinearLayout>(Resource.Id.linearManage);

			tab1 = FindViewById<Button>(Resource.Id.tab_button_1);
			tab2 = FindViewById<Button>(Resource.Id.tab_button_2);
			tab3 = FindViewById<Button>(Resource.Id.tab_button_3);
			tab1.Typeface = font;
			tab2.Typeface = font;
			tab3.Typeface = font;
			bar1 = FindViewById<ImageView>(Resource.Id.bar1);
			bar2 = FindViewById<ImageView>(Resource.Id.bar2);
			bar3 = FindViewById<ImageView>(Resource.Id.bar3);

			// The initial state matches SwitchToTab(1): the available tab with its bar.
			bar1.Visibility = ViewStates.Visible;
			bar2.Visibility = ViewStates.Invisible;
			bar3.Visibility = ViewStates.Invisible;

			linearAvailable.Visibility = ViewStates.Visible;
			linearComplete.Visibility = ViewStates.Gone;
			linearManage.Visibility = ViewStates.Gone;

			// Non-owners lose the manage tab button, so they cannot reach the list that opens the
			// edit dialog.
			if (!_isOwner)
			{
				tab3.Visibility = ViewStates.Gone;
			}
			#region common
			//Back

			var backBtn = FindViewById<Button>(Resource.Id.btnBack);
			backBtn.Typeface = font;
			backBtn.Click += delegate { OnBackPressed(); };

			var startBtn = FindViewById<Button>(Resource.Id.BtStart);
			startBtn.Typeface = font;
			startBtn.Click += BtStart_Click;


			var addNewRouteButton = FindViewById<Button>(Resource.Id.BtAddNewRoute);
			addNewRouteButton.Click += BtAddNewRoute_Click;

			#endregion

			#region tab click event

			tab1.Click += delegate { SwitchToTab(1); };
			tab2.Click += delegate { SwitchToTab(2); };
			tab3.Click += delegate { SwitchToTab(3); };

			#endregion



			tableComplete.ItemClick += TableComplete_ItemClick;
			tableSelect.ItemClick += TableSelect_ItemClick;
			tableManage.ItemClick += TableManage_ItemClick;

			ManageTableItems = new List<CustomTableCell>();
			TableSelectItems = new List<CustomTableCell>();
			TableCompleteItems = new List<CompleteTableCell>();
			// Created here so FetchRoutes can clear and refill it.
			RoutesRemainingFlights = new Dictionary<string, int>();

			// The adapters start with the empty lists; FetchRoutes later swaps in sorted lists
			// through UpdateList.
			tableSelect.Adapter = new SelectListAdapter(this, TableSelectItems);
			tableComplete.Adapter = new CompleteListAdapter(this, TableCompleteItems);
            tableManage.Adapter = new ManageListAdapter(this, ManageTableItems);
            // Runs FetchRoutes off the UI thread; it routes its view changes through
            // RunOnUiThread.
            System.Threading.ThreadPool.QueueUserWorkItem((c) => FetchRoutes());
        }


		#region common
		void BtAddNewRoute_Click(object sender, EventArgs e)
		{
			// Empty arguments mean a new route: both ICAO fields stay editable, there is no Delete
			// button, and every owned plane is listed.
			ShowAddEditRoute("", "", "", "", "");
		}

        /// <summary>
        /// Starts a flight without a route, so the "Route" extra is always empty here; alert choice
        /// 0 is "Cancel".
        /// </summary>
        async void BtStart_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(selectedRouteId))
            {
                int r = await Helper.ShowAlert(this, "You have not selected a route", new string[] { "Cancel", "Continue without route" });
                if (r == 0) return;
            }
            // Activity choice: no-purchase by default, the purchase variant when the package name
            // contains "free", and no-purchase again for cargo; a free build in cargo mode
            // therefore gets the no-purchase activity.
            Intent intent = new Intent(this, typeof(SetFlightTimeActivityNoPurchase));


            if (Android.App.Application.Context.ApplicationContext.PackageName.Contains("free"))
                intent = new Intent(this, typeof(SetFlightTimeActivity));
            if (_showCargo) intent = new Intent(this, typeof(SetFlightTimeActivityNoPurchase));
            intent.PutExtra("SelectedPlane", _plane.Name);
            intent.PutExtra("AirlineRating", _rating);
            intent.PutExtra("airlineId", _airline.Id);
            intent.PutExtra("isCargo", _showCargo);
            intent.PutExtra("Route", "");

            StartActivity(intent);
        }
        

        #endregion

		/// <summary>
		/// Maps route id to the flights left this week, as computed by
		/// CommonHelper.GetRemainingFlightsForRoute.
		/// </summary>
		Dictionary<string, int> RoutesRemainingFlights;


		/// <summary>
		/// Clears all three tables and shows the spinner first, so old rows vanish while the
		/// queries run.
		/// </summary>
		async void FetchRoutes()
		{
			RunOnUiThread(() =>
			{
				ManageTableItems.Clear();
				TableSelectItems.Clear();
				TableCompleteItems.Clear();
				RoutesRemainingFlights.Clear();
				((ManageListAdapter)tableManage.Adapter).NotifyDataSetChanged();
				((SelectListAdapter)tableSelect.Adapter).NotifyDataSetChanged();
				((CompleteListAdapter)tableComplete.Adapter).NotifyDataSetChanged();

				spinner.Visibility = ViewStates.Visible;
			});
			AzureService azure = await Helper.GetAzureService();

			UserPlanes = new List<Plane>();
			// Owned planes: airline ids are compared case-insensitively, and only planes with Sold
			// set to false count.
			var planes = await azure.userPlanesTable.Where(x => x.AirlineId.ToLower() == _airline.Id.ToLower() && x.Sold == (bool?)false).ToListAsync();

			// Because AllPlanes is sorted by name and UserPlanes is built by walking it, the
			// dialog lists owned planes alphabetically.
			AllPlanes = await azure.planesTable.Where(x => x.IsCargo == _showCargo).OrderBy(x => x.Name).ToListAsync();

			foreach (var p in AllPlanes)
			{
				if (planes.Any(x => x.PlaneId == p.Id))
				{
                    UserPlanes.Add(p);
				}
			}
			
			// Routes come sorted by start ICAO, then end ICAO.
			var routes = await azure.routesTable.Where(x => x.AirlineId == _airline.Id).OrderBy(x => x.StartICAO).ThenBy(x => x.EndICAO).ToListAsync();
			var monday = DateTime.Now;
			// Steps back to Monday of the current week: on Wednesday (3), dayDiff is -2; Sunday (0)
			// ends the week, so it steps back 6 days.
			var dayDiff = -(((int)monday.DayOfWeek + 6) % 7);
			monday = monday.AddDays(dayDiff);

			//get all flights for current week
			var flightsList = await azure.flightsTable.Where(x => x.AirlineId == _airline.Id && x.FlightDate>=monday.Date && x.RouteId!="" && x.RouteId!=null).ToListAsync();
			Flights = flightsList;

			// Every route is counted before the UI update, including inactive ones, since
			// completed rows may refer to them.
			foreach (var r in routes)
			{
				int remainingFlights = await CommonHelper.GetRemainingFlightsForRoute(r.Id, r.Frequency, flightsList);
				RoutesRemainingFlights.Add(r.Id, remainingFlights);
			}


            RunOnUiThread(() =>
			{
				// A flight whose route id matches none of the airline's routes gets no row;
				// flights on inactive routes still appear.
				foreach (var flight in flightsList)
				{
					var fromRoute = routes.Where(x => x.Id == flight.RouteId);
					if (fromRoute.Count() > 0)
					{
						var _route = fromRoute.First();
						CompleteTableCell item = new CompleteTableCell()
						{
							Title = _route.StartICAO + " - " + _route.EndICAO,
							Subtitle = "Per week: " + _route.Frequency,
							PlaneId= _route.PlaneId,
							StartICAO= _route.StartICAO,
							EndICAO=_route.EndICAO,
							Frequency=_route.Frequency,
							RouteId =_route.Id,
							FlightDetails = flight
						};
						TableCompleteItems.Add(item);
					}

				}

				// Inactive routes are left out of both tabs. A route joins the available tab only
				// when its remaining count exists and is above zero.
				foreach (var r in routes)
				{
					if (!r.Inactive)
					{
						CustomTableCell item = new CustomTableCell()
						{
							Title = r.StartICAO + " - " + r.EndICAO,
							Subtitle = "Per week: " + r.Frequency,
							RouteDetails = r
						};
						ManageTableItems.Add(item);

						CustomTableCell item2 = new CustomTableCell()
						{
							Title = r.StartICAO + " - " + r.EndICAO,
							Subtitle = "Per week: " + r.Frequency,
							RouteDetails = r
						};
						item2.RemainingFlights = 0;
						if (RoutesRemainingFlights.ContainsKey(r.Id))
							item2.RemainingFlights = RoutesRemainingFlights[r.Id];
						if(item2.RemainingFlights>0)
						TableSelectItems.Add(item2);
					}
				}

				// The lists are sorted into new instances and passed to UpdateList, so each
				// activity field and its adapter share the same list again.
				spinner.Visibility = ViewStates.Gone;
				ManageTableItems = ManageTableItems.OrderBy(o => o.RouteDetails.StartICAO).ThenBy(o => o.RouteDetails.EndICAO).ToList();
				((ManageListAdapter)tableManage.Adapter).UpdateList(ManageTableItems);
				TableSelectItems = TableSelectItems.OrderBy(o => o.RouteDetails.StartICAO).ThenBy(o => o.RouteDetails.EndICAO).ToList();
				((SelectListAdapter)tableSelect.Adapter).UpdateList(TableSelectItems);
				// Completed flights are ordered by date, then route start and end.
				TableCompleteItems = TableCompleteItems.OrderBy(o => o.FlightDetails.FlightDate).ThenBy(o=>o.StartICAO).ThenBy(o=>o.EndICAO).ToList();
				((CompleteListAdapter)tableComplete.Adapter).UpdateList(TableCompleteItems);
			});
		}


		#region add tab

		/// <summary>
		/// Builds the add/edit dialog. A non-empty start or end locks that field, and a non-empty
		/// routeId adds a notice and a Delete button. With a planeId, the dropdown offers only that
		/// plane, and only if exactly one owned plane has that id.
		/// </summary>
		void ShowAddEditRoute(string routeId = "", string start = "", string end = "", string frequencyVal = "", string planeId = "")
		{


			AlertDialog.Builder alert = new AlertDialog.Builder(this);
			View mView = LayoutInflater.Inflate(Resource.Layout.Dialog_LayoutAddEditRoute, null);
			alert.SetView(mView);
			var textField1 = mView.FindViewById<EditText>(Resource.Id.TextField1);
			var textField2 = mView.FindViewById<EditText>(Resource.Id.TextField2);
			var textField3 = mView.FindViewById<EditText>(Resource.Id.TextField3);
			if (!string.IsNullOrEmpty(routeId)) { alert.SetMessage("Once created you can only change the frequency"); };
			if (!string.IsNullOrEmpty(start)) { textField1.Text = start; textField1.Enabled = false; }
			if (!string.IsNullOrEmpty(end)) { textField2.Text = end; textField2.Enabled = false; }
			if (!string.IsNullOrEmpty(frequencyVal)) textField3.Text = frequencyVal;

			
			List<string> planes = new List<string>();
			// No planeId means a new route, so any owned plane may be chosen.
			if (string.IsNullOrEmpty(planeId))
			{
				foreach (var p in UserPlanes)
				{
					planes.Add(p.Name);
				}
			}
			else
			{
				var plane = UserPlanes.Where(x => x.Id == planeId).ToList();
				if (plane.Count() == 1)
					planes.Add(plane[0].Name);
			}


			var dropdown = mView.FindViewById<Spinner>(Resource.Id.SortByList);
			var adapter = new ArrayAdapter<string>(this, Resource.Layout.DialogSpinnerItemLayout, planes.ToArray());
			adapter.SetDropDownViewResource(Resource.Layout.DialogSpinnerItemLayout);
			dropdown.Adapter = adapter;
			// With no owned plane (or the route's plane sold) nothing is selected. The ItemSelected
			// handler keeps this value in step with the dropdown.
			string selectedPlane = planes.FirstOrDefault();
			dropdown.ItemSelected += (sender, e) =>
			{
				selectedPlane = planes[e.Position];
			};


			// Each failed check shows an alert and returns without saving; the dialog still
			// closes, as builder buttons dismiss it. Zero or negative frequencies pass the integer
			// check.
			alert.SetPositiveButton("Save", (sender, e) =>
			{
				if (textField1.Text.Trim().Length != 4)
				{
					Helper.ShowAlert(this, "The start ICAO code is not valid", new string[] { "OK" });
					return;
				}
				if (textField2.Text.Trim().Length != 4)
				{
					Helper.ShowAlert(this, "The destination ICAO code is not valid", new string[] { "OK" });
					return;
				}
				string freq = textField3.Text.Trim();
				int freqNum = 1;

				if (!int.TryParse(freq, out freqNum))
				{
					Helper.ShowAlert(this, "Frequency needs to be a number", new string[] { "OK" });
					return;
				}

				// The plane is found again by name; if two owned planes share a name, the first
				// one in the list wins.
				var plane = UserPlanes.Where(x => x.Name == selectedPlane).ToList();
				if (plane.Count == 0)
				{
					Helper.ShowAlert(this, "Please select a plane that your airline owns", new string[] { "OK" });
					return;
				}
				var selectedPlaneId = plane[0].Id;
				// Duplicate check only for new routes: same plane and same trimmed, upper-cased
				// start and end as a row already in the manage list.
				if (string.IsNullOrEmpty(start))
				{
					var existing = ManageTableItems.Where(x => x.RouteDetails.PlaneId == selectedPlaneId && x.RouteDetails.StartICAO == textField1.Text.Trim().ToUpper() && x.RouteDetails.EndICAO == textField2.Text.Trim().ToUpper()).ToList();
					if (existing.Count() > 0)
					{
						Helper.ShowAlert(this, "This route already exists. Please edit it instead.", new string[] { "OK" });
						return;
					}
				}

				SaveRoute(routeId, textField1.Text, textField2.Text, freqNum, selectedPlaneId);
			});

			// Delete is offered only when editing an existing route.
			if (!string.IsNullOrEmpty(routeId)) alert.SetNegativeButton("Delete", (sender, e) =>
		{
			DeleteRoute(routeId);
		});
			alert.SetNeutralButton("Cancel", (sender, e) => { return; });





		AlertDialog dialog = alert.Create();
		dialog.Show();
		// Dialog buttons exist only after Show, so colouring has to follow it; the null checks
		// cover buttons that were not added, such as Delete on a new route.
		var btn = dialog.GetButton((int)DialogButtonType.Positive);
		if (btn != null) btn.SetTextColor(BrandColors.DarkGold);
		var btn1 = dialog.GetButton((int)DialogButtonType.Neutral);
		if (btn1 != null) btn1.SetTextColor(BrandColors.DarkGold);
		var btn2 = dialog.GetButton((int)DialogButtonType.Negative);
		if (btn2 != null) btn2.SetTextColor(BrandColors.DarkGold);
	}
	/// <summary>
	/// Called from the dialog on the UI thread, so the spinner can be toggled directly before the
	/// full reload is queued.
	/// </summary>
	async void SaveRoute(string routeId, string start, string end, int frequency, string planeId)
	{
		spinner.Visibility = ViewStates.Visible;
		var service = await Helper.GetAzureService();
		await CommonHelper.SaveRoute(service, _airline.Id, routeId, start, end, frequency, planeId);

		spinner.Visibility = ViewStates.Gone;
		System.Threading.ThreadPool.QueueUserWorkItem((c) => FetchRoutes());
	}
	async void DeleteRoute(string routeId)
	{
		// Choice 0 is "Yes"; any other answer leaves the route untouched.
		int r = await Helper.ShowAlert(this, "Do you really want to delete this route?", new string[] { "Yes", "No" });
		if (r != 0) return;
			spinner.Visibility = ViewStates.Visible;



			
			List<Flight> flights = new List<Flight>();
			// Flights holds only this week's flights; when it has none of the route, its earlier
			// flights are fetched for the choice below between retiring and deleting.
			if (Flights != null)
			{
				flights = Flights.Where(x => x.RouteId == routeId).ToList();
				if (flights == null) flights = new List<Flight>();
			}
			AzureService azure = await Helper.GetAzureService();
			// Any flight on the route retires it (Inactive is set and saved) instead of deleting
			// it, so past flights keep their route; a route with no flights is deleted.
			if (flights.Count == 0)
				flights = await azure.flightsTable.Where(x => x.RouteId == routeId).ToListAsync();
			var routes = await azure.routesTable.Where(x => x.Id== routeId).ToListAsync();
			if (routes.Count == 1)
			{
				if (flights.Count > 0)
				{
					routes[0].Inactive = true;
					await azure.UpdateRoute(routes[0]);
				}
				else
				{
					await azure.DeleteRoute(routes[0]);
				}

				// If the route was not found exactly once, the spinner stays up until the queued
				// FetchRoutes hides it.
				spinner.Visibility = ViewStates.Gone;
			}

			System.Threading.ThreadPool.QueueUserWorkItem((c) => FetchRoutes());
			flights = null;
			azure = null;
			routes = null;
		}
	#endregion

		/// <summary>
		/// Shows the flight's stats; income uses "n0", e.g. 12345 becomes "12,345" in an English
		/// culture. Passenger flights show PAX, and a zero passenger count shows the cargo value
		/// instead.
		/// </summary>
		void TableComplete_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			var item = TableCompleteItems[e.Position];
			string message = "Flight duration: " + CommonHelper.MinsToHoursAndMins(item.FlightDetails.Duration) + "\nScore: " + item.FlightDetails.Score + "\nIncome: $" + string.Format("{0:n0}", item.FlightDetails.Income) + "\n";
			if (item.FlightDetails.Passengers != 0)
			{
				message = message + "PAX: " + item.FlightDetails.Passengers + "\n";
			}
			else
			{
				message = message + "Cargo: " + item.FlightDetails.Cargo + "\n";
			}
			Helper.ShowAlert(this, message, new string[] { "OK" });
		}
		/// <summary>
		/// A route can only be flown with the plane it was assigned to; the route goes to the next
		/// activity as JSON in "Route".
		/// </summary>
		void TableSelect_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{

			var item = TableSelectItems[e.Position];
			if (item.RouteDetails.PlaneId != _plane.Id)
			{
				Helper.ShowAlert(this, "The selected plane does not match the one specified for this route", new string[] { "OK" });
				return;
			}
			var intent = new Intent(this, typeof(SetFlightTimeActivityNoPurchase));
			if (Android.App.Application.Context.ApplicationContext.PackageName.Contains("free"))
				intent = new Intent(this, typeof(SetFlightTimeActivity));
			if (_showCargo) intent = new Intent(this, typeof(SetFlightTimeActivityNoPurchase));
			intent.PutExtra("SelectedPlane", _plane.Name);
			intent.PutExtra("AirlineRating", _rating);
			intent.PutExtra("airlineId", _airline.Id);
			intent.PutExtra("isCargo", _showCargo);
			intent.PutExtra("Route", Newtonsoft.Json.JsonConvert.SerializeObject(item.RouteDetails));
			this.StartActivity(intent);
		}
		/// <summary>
		/// Opens the dialog in edit mode, prefilled with the route's values, so only frequency and
		/// delete remain changeable.
		/// </summary>
		void TableManage_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			var item = ManageTableItems[e.Position];
			ShowAddEditRoute(item.RouteDetails.Id, item.RouteDetails.StartICAO, item.RouteDetails.EndICAO, item.RouteDetails.Frequency.ToString(), item.RouteDetails.PlaneId);
		}




		#region tab switch

		/// <summary>
		/// Panels are set to Gone so hidden tabs take no space, while bars use Invisible so the tab
		/// strip keeps its layout; any number other than 1 to 3 leaves every tab hidden.
		/// </summary>
		void SwitchToTab(int newTab)
		{
			//hide everything
			linearAvailable.Visibility = ViewStates.Gone;
			linearComplete.Visibility = ViewStates.Gone;
			linearManage.Visibility = ViewStates.Gone;
			bar1.Visibility = ViewStates.Invisible;
			bar2.Visibility = ViewStates.Invisible;
			bar3.Visibility = ViewStates.Invisible;
			switch (newTab)
			{
				case 1:
					bar1.Visibility = ViewStates.Visible;
					linearAvailable.Visibility = ViewStates.Visible;
					break;
				case 2:
					bar2.Visibility = ViewStates.Visible;
					linearComplete.Visibility = ViewStates.Visible;
					break;
				case 3:
					bar3.Visibility = ViewStates.Visible;
					linearManage.Visibility = ViewStates.Visible;
					break;
				default:
					break;
			}
		}
		#endregion


		/// <summary>
		/// Nothing reloads here; the lists refresh only when FetchRoutes is queued.
		/// </summary>
		protected override void OnResume()
		{
			base.OnResume();
		}
	}
}
