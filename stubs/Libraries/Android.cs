// Stand-in for the phone (Unity's AndroidJavaClass / AndroidJavaObject bridge). The activity
// answers wxLogin as a sign-in stand-in, wxPay as a billing stand-in that answers unpaid, and
// doRecord / stopRecord as a recorder stand-in. Nothing calls back unless a test does.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        /// Every call made on the phone, "method(args)", for the host to read.
        public static readonly List<string> Calls = new List<string>();
        static AndroidJavaObject() { EngineHost.Resetting += () => { lock (Calls) Calls.Clear(); }; }

        public string ClassName { get; }
        public AndroidJavaObject(string className, params object[] args) { ClassName = className; }

        public T Call<T>(string methodName, params object[] args)
        {
            lock (Calls) Calls.Add(methodName + "(" + string.Join(",", args) + ")");
            Debug.Log("[phone] " + methodName);
            object answer;
            switch (methodName)
            {
                case "wxLogin": answer = "started"; break;   // the sign-in answer comes later, only from a test
                case "wxPay": answer = "unpaid"; break;      // billing stand-in: nothing is ever paid
                case "doRecord": answer = "recording"; break;
                case "stopRecord": answer = "stopped"; break;
                default: answer = null; break;
            }
            return answer is T t ? t : default(T);
        }
        public void Call(string methodName, params object[] args) { Call<object>(methodName, args); }
        public T GetStatic<T>(string fieldName) where T : class
        {
            return fieldName == "currentActivity" ? new AndroidJavaObject("currentActivity") as T : null;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}
