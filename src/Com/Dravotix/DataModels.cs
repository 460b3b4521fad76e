/*
 * Plain data classes that share an integer id from DataModel. HjRequest.SaveModel serializes one
 * of them with Newtonsoft.Json and sends its runtime class name as the resource, so these class
 * names and public field names form the request body.
 */
using UnityEngine;


namespace Com.Dravotix
{
    //方便hjrequest中构造hashtable
    public class DataModel
    {
        /// <summary>
        /// Starts at 0 and is inherited by every subclass, so each serialized object carries an id
        /// key.
        /// </summary>
        public int id = 0;
    }

    public class DataStudyMap : DataModel
    {
        public int dayIdx = 0;
        public int levelIdx = 0;
        public bool freemode = false;
        public string profileUuid = "";
        public string productIdentifier = "";
    }

    public class AppSetting : DataModel
    {
        public bool music = true;
        public bool audio = true;
    }

    public class UsageHistory : DataModel
    {
        public bool track_bag_openned = false;
    }

    public class DataScene : DataModel
    {
        public int version_at;
        public string uuid;
        public string game_level;
        public string title;
        public string subtitle;
        public string desc;
        public string kind;

        //冗余的数据项
        public int dayIdx;
        public int levelIdx;
        public string nextUuid;
    }
}
