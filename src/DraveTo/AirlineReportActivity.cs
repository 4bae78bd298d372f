/*
 * Shows one airline's report. The funds come straight from the starting intent. Then, after
 * awaiting the service Helper returns, the airline row and all of its flights are queried by id,
 * and the name, flight count, income total and average score are written into the layout's labels.
 */
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;

namespace DraveTo
{
    /// <summary>
    /// The airline's report: its name, the funds passed in by the fleet screen, and its flights'
    /// count, income and average score.
    /// </summary>
    [Activity(Label = "AirlineReportActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AirlineReportActivity : Activity
    {
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Helper.context = this;

            SetContentView(Resource.Layout.AirlineReport);

            var airlineId = this.Intent.GetStringExtra("airlineId");

            FindViewById<Button>(Resource.Id.btBack).Click += (s, e) => Finish();
            // A missing funds extra reads as 0, giving "$0". n0 adds group separators, so 1234567
            // shows as $1,234,567 in an en-US culture.
            FindViewById<TextView>(Resource.Id.lbFunds).Text = "$" + string.Format("{0:n0}", this.Intent.GetIntExtra("funds", 0));

            var azureService = await Helper.GetAzureService();
            var airlines = await azureService.airlinesTable.Where(x => x.Id == airlineId).ToListAsync();
            // When no airline matches the id, the name label keeps the layout's own text.
            if (airlines.Count > 0)
                FindViewById<TextView>(Resource.Id.lbAirlineName).Text = airlines[0].AirlineName;

            var flights = await azureService.flightsTable.Where(x => x.AirlineId == airlineId).ToListAsync();
            FindViewById<TextView>(Resource.Id.lbFlights).Text = flights.Count + " flights";
            FindViewById<TextView>(Resource.Id.lbIncome).Text = "$" + string.Format("{0:n0}", flights.Sum(x => x.Income)) + " income";
            // The count check keeps Average away from an empty list, where it throws. The (int)
            // cast truncates, so scores 80, 85 and 86 average 83.67 and show as 83%.
            FindViewById<TextView>(Resource.Id.lbAverageScore).Text = (flights.Count == 0 ? 0 : (int)flights.Average(x => x.Score)) + "% average score";
        }
    }
}
