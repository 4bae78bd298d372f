/*
 * Shows one airline's report in landscape. The funds and a cargo flag come from the starting
 * intent, and the funds show at once. After awaiting Helper's service, the airline row and its
 * flights are queried by id to fill the name, flight count, income, carried total and average
 * score.
 */
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using WelteRel.Helpers;

namespace WelteRel
{
    /// <summary>
    /// The airline's report: its name, the funds passed in by the fleet screen, and its flights'
    /// count, income, passengers (or cargo) and average score.
    /// </summary>
    [Activity(Label = "AirlineReportActivity", ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class AirlineReportActivity : Activity
    {
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Helper.context = this;

            SetContentView(Resource.Layout.AirlineReport);

            var airlineId = this.Intent.GetStringExtra("airlineId");
            var isCargo = this.Intent.GetBooleanExtra("isCargo", false);

            FindViewById<Button>(Resource.Id.btBack).Click += (s, e) => Finish();
            // GetLongExtra needs the funds put as a long, which can hold 3,000,000,000, past int's
            // 2,147,483,647. A missing extra, or one stored as an int, gives 0 and shows $0.
            FindViewById<TextView>(Resource.Id.lbFunds).Text = "$" + string.Format("{0:n0}", this.Intent.GetLongExtra("funds", 0));

            var azure = await Helper.GetAzureService();
            var airlines = await azure.airlinesTable.Where(x => x.Id == airlineId).ToListAsync();
            if (airlines.Count > 0)
                FindViewById<TextView>(Resource.Id.lbAirlineName).Text = airlines[0].AirlineName;

            var flights = await azure.flightsTable.Where(x => x.AirlineId == airlineId).ToListAsync();
            FindViewById<TextView>(Resource.Id.lbFlights).Text = flights.Count + " flights";
            FindViewById<TextView>(Resource.Id.lbIncome).Text = "$" + string.Format("{0:n0}", flights.Sum(x => x.Income)) + " income";
            // A missing isCargo extra counts as false, so the passengers sum shows. For example,
            // flights carrying 120 and 80 read "200 passengers".
            if (isCargo)
                FindViewById<TextView>(Resource.Id.lbCarried).Text = string.Format("{0:n0}", flights.Sum(x => x.Cargo)) + " cargo";
            else
                FindViewById<TextView>(Resource.Id.lbCarried).Text = string.Format("{0:n0}", flights.Sum(x => x.Passengers)) + " passengers";
            // Same guard and truncation as the score: an empty flight list shows 0% rather than
            // calling Average, which throws on no elements.
            FindViewById<TextView>(Resource.Id.lbAverageScore).Text = (flights.Count == 0 ? 0 : (int)flights.Average(x => x.Score)) + "% average score";
        }
    }
}
