/*
 * Plain data model for a user profile: identity fields, the current study map, and the counters
 * used in the week and month reward statistics.
 */
namespace Com.Dravotix
{
    public class DataProfile : DataModel
    {
        public string uuid;
        public string nickname;
        public string birthday;
        public string avatar;
        public int sex;
        public int current_study_map_id;
        public string days_in_month;
        //Week Month Reward Data Statistics
        public int days_count;
        public int courses_count;
        public int cards_count;
        public int practises_count;
        public int books_count;
        public int stars_count;
        public int knowleadge_count;
        public int wrong_count;
        public int beikes_count;
    }
}
