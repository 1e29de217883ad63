/*
 * Pairs a call-control event kind with an optional payload and checks the payload when the
 * argument is built. The constructor first rejects a null value for the events listed in
 * EventsWithoutNullValue. It then looks up the expected payload type in CallEventValueType by the
 * event's numeric value and compares that type with the value's runtime type.
 * OngoingCallsEventArgs is one such payload, carrying a call count and an ended flag.
 */
using System;
using System.Linq;
using Windows.ApplicationModel.Calls;


namespace ZoomIntegration_Part
{
    public class CallControlEventArg : EventArgs
    {
        public CallControlEvent EventType { get; }
        public object Value { get; }

        // Type array corresponding to CallEvent enum. Void if null is expected
        public static readonly Type[] CallEventValueType = new Type[]
        {
            typeof(OngoingCallsEventArgs),
            typeof(CallAnswerEventArgs),
            typeof(CallStateChangeEventArgs),
            typeof(CallRejectEventArgs),
            typeof(bool?),
            typeof(bool?),
            typeof(CallStateChangeEventArgs),
            typeof(CallStateChangeEventArgs),
            typeof(bool),
            null
        };

        // List with all events that must have a not null value
        public static readonly CallControlEvent[] EventsWithoutNullValue = new CallControlEvent[]
        {
            CallControlEvent.OngoingCalls, CallControlEvent.Ringer
        };

        public CallControlEventArg(CallControlEvent eventType, object value)
        {
            EventType = eventType;
            Value = value;

            if (Value == null && EventsWithoutNullValue.Contains(eventType))
                throw new ArgumentException("Unexpected null value in CallControlEventArg.");

            if (Value != null)
            {
                Type valueType = Value.GetType();
                // The table is read by position, so its entries must stay in the same order as the
                // CallControlEvent members; an event number past the array's end throws
                // IndexOutOfRangeException.
                Type expectedType = CallEventValueType[(int)eventType];
                Type nullableUnderlyingType = Nullable.GetUnderlyingType(expectedType);
                // A boxed bool? reports bool from GetType. So for an expected bool? and the value
                // true, valueType is bool and the underlying type is bool, and no exception
                // follows.
                bool valueTypeMismatch = valueType != expectedType && nullableUnderlyingType != null && nullableUnderlyingType != valueType;
                if (valueTypeMismatch)
                    throw new ArgumentException($"Unexpected value type in CallControlEventArg.");
            }
        }
    }

    public class OngoingCallsEventArgs
    {
        public int OngoingCalls { get; private set; }
        public bool CallEnded { get; private set; }
        public OngoingCallsEventArgs(int ongoingCalls, bool callEnded)
        {
            this.OngoingCalls = ongoingCalls;
            this.CallEnded = callEnded;
        }
    }
}
