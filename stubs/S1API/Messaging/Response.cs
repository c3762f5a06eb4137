// Stand-in for S1API.Messaging.Response: a reply option in a text conversation and what happens when it is chosen.
namespace S1API.Messaging
{
    public class Response
    {
        private Action _onTriggered;

        internal Response(Il2CppScheduleOne.Messaging.Response response)
        {
            S1Response = response;
            _onTriggered = response.callback == null ? null : response.callback.Invoke;
        }

        internal Il2CppScheduleOne.Messaging.Response S1Response { get; }

        public Action OnTriggered
        {
            get => _onTriggered;
            set
            {
                _onTriggered = value;
                S1Response.callback = value == null ? null : (Il2CppSystem.Action)value;
            }
        }
    }
}
