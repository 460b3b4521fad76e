/*
 * Data model for one HTTP request: its method, url, POST body as JSON text, an identifying uuid,
 * and the time it was made.
 */
using System;
using System.Collections.Concurrent;

using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

using Com.Dravotix;

namespace Com.Dravotix
{
    public class HjRequestData {
        public enum RequestMethod
        {
            GET, POST
        };
        public RequestMethod method; 
        public string url;
        public string json; // post body
        public string requestUuid;

        public DateTime requestTime;
    }
}
