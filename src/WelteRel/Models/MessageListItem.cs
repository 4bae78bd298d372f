/*
 * Unmapped display row for a recruitment message: airline identity, hired pilot count, seven-day
 * income and average score.
 */
namespace WelteRel.Models
{
    public class MessageListItem
    {
        public string RecruitId { get; set; }
        public string AirlineId { get; set; }
        public string AirlineName { get; set; }
        public string AirlineFounder { get; set; }
        public int HiredPilots { get; set; }
        public long Income7Day  { get; set; }
        public int AvgScore { get; set; }
       
    }
}
