/*
 * Plain data model for one award item tied to an award rule.
 */
namespace Com.Dravotix
{
    public class DataAwardItem : DataModel
    {
        public int rule_id;
        public int award_item_id;
        public int kind;
        public string name;
        public int count;
        public string prize;
    }
}
