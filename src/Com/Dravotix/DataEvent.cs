/*
 * Data model for one user event saved through HjSync. The arg fields are strings whose meaning
 * depends on kind.
 */
namespace Com.Dravotix
{
    public class DataEvent : DataModel
    {
        public enum Kind
        {
            Other = 0,
            SceneDone, // arg1 is SceneUuid
            StudyMap, // arg1 day, arg2 levelInday
            CheckIn,
            Interaction, // arg1 is Name
        }

        public Kind kind;
        public string name;
        public string arg1;
        public string arg2;
        public string arg3;
        public string extra;
        public int timestamp;

        /// <summary>
        /// Every event starts as Other, stamped with the current HjUtil timestamp; callers then set
        /// kind and the args.
        /// </summary>
        public static DataEvent DefaultEvent() {
            DataEvent evt = new DataEvent();
            
            evt.kind = Kind.Other;
            evt.timestamp = HjUtil.Timestamp();

            return evt;
        }
    }
}
