using System;
using System.Collections.Generic;
using System.Linq;

namespace ZoomIntegration_Part
{
    /// <summary>
    /// Represents a single state change operation performed on ZoomCallState properties.
    /// </summary>
    public class CallStateOperation
    {
        /// <summary> Timestamp when the operation was recorded </summary>
        public DateTime Timestamp { get; set; }

        /// <summary> Name of the property that was modified (OffHook, Mute, Ring, or Hold) </summary>
        public string PropertyName { get; set; }

        /// <summary> Property value before the change </summary>
        public bool OldValue { get; set; }

        /// <summary> Property value after the change </summary>
        public bool NewValue { get; set; }

        public override string ToString()
        {
            // The timestamp is local time, because RecordOperation uses DateTime.Now.
            return $"[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] {PropertyName}: {OldValue} -> {NewValue}";
        }
    }

    /// <summary>
    /// Represents the current state of a call, including its call id and status flags.
    /// </summary>
    public class ZoomCallState
    {
        // Maximum number of operations to keep in history
        private const int MAX_HISTORY_SIZE = 10;

        /// <summary> Private backing field for OffHook </summary>
        private bool _offHook;

        /// <summary> Private backing field for Mute </summary>
        private bool _mute;

        /// <summary> Private backing field for Ring </summary>
        private bool _ring;

        /// <summary> Private backing field for Hold </summary>
        private bool _hold;

        /// <summary> Get or set the call id </summary>
        public string CallId { get; set; }

        /// <summary>
        /// Indicates whether the call is off hook
        /// </summary>
        public bool OffHook
        {
            // The flag fields themselves are unguarded. Only the history is locked, so concurrent
            // setters can record the same transition twice.
            get => _offHook;
            set
            {
                if (_offHook != value)
                {
                    // The change is recorded before the field is written, so a reader may briefly
                    // see the history ahead of the flag.
                    RecordOperation(nameof(OffHook), _offHook, value);
                    _offHook = value;
                }
            }
        }
        /// <summary> Indicates whether the call is muted </summary>
        public bool Mute
        {
            get => _mute;
            set
            {
                if (_mute != value)
                {
                    RecordOperation(nameof(Mute), _mute, value);
                    _mute = value;
                }
            }
        }

        /// <summary> Indicates whether the call is ringing </summary>
        public bool Ring
        {
            get => _ring;
            set
            {
                if (_ring != value)
                {
                    RecordOperation(nameof(Ring), _ring, value);
                    _ring = value;
                }
            }
        }

        /// <summary> Indicates whether the call is on hold </summary>
        public bool Hold
        {
            get => _hold;
            set
            {
                if (_hold != value)
                {
                    RecordOperation(nameof(Hold), _hold, value);
                    _hold = value;
                }
            }
        }

        /// <summary>
        /// Internal state
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Queue to store recent operation history (last 10 operations)
        /// Uses Queue&lt;T&gt; which maintains FIFO order - most recent at end
        /// </summary>
        private readonly Queue<CallStateOperation> _operationHistory = new Queue<CallStateOperation>();

        /// <summary>
        ///  Initializes a new instance of ZoomCallState
        /// </summary>
        public ZoomCallState(string callId)
        {
            CallId = callId;
            _offHook = false;
            _mute = false;
            _ring = false;
            _hold = false;
        }

        /// <summary>
        /// Records a state change operation and adds it to the rotating history
        /// </summary>
        /// <param name="propertyName">Name of the property that changed</param>
        /// <param name="oldValue">Value before the change</param>
        /// <param name="newValue">Value after the change</param>
        private void RecordOperation(string propertyName, bool oldValue, bool newValue)
        {
            lock (_lock)
            {
                var operation = new CallStateOperation
                {
                    Timestamp = DateTime.Now,
                    PropertyName = propertyName,
                    OldValue = oldValue,
                    NewValue = newValue
                };

                // Add to end of queue (FIFO)
                _operationHistory.Enqueue(operation);

                // Maintain maximum of 10 operations (remove oldest if needed)
                while (_operationHistory.Count > MAX_HISTORY_SIZE)
                {
                    // Each call adds at most one entry, so this loop runs at most once. The 11th
                    // change drops the 1st one.
                    _operationHistory.Dequeue();
                }
            }
        }

        /// <summary>
        /// Gets a copy of the operation history
        /// </summary>
        /// <returns>List of operations from oldest to newest</returns>
        public List<CallStateOperation> GetOperationHistory()
        {
            lock (_lock)
            {
                // Convert queue to list (already in FIFO order: oldest first)
                return _operationHistory.ToList();
            }
        }

        /// <summary>
        /// Gets a specific operation by index (0 = most recent, 1 = previous, etc.)
        /// </summary>
        /// <param name="index">Index where 0 is most recent operation</param>
        /// <returns>The operation at the specified index, or null if index is out of range</returns>
        public CallStateOperation GetOperation(int index)
        {
            lock (_lock)
            {
                // A negative or too-large index returns null instead of throwing. For example,
                // with 3 entries, index 3 gives null.
                if (index < 0 || index >= _operationHistory.Count)
                    return null;

                // Convert to array and index from the end (most recent first)
                var operations = _operationHistory.ToArray();
                // The history is copied and reversed on each call, which costs O(n), but n is at
                // most 10.
                Array.Reverse(operations);
                return operations[index];
            }
        }

        /// <summary>
        /// Gets the last operation performed (most recent)
        /// </summary>
        /// <returns>Most recent operation or null if no history exists</returns>
        public CallStateOperation GetLastOperation()
        {
            return GetOperation(0);
        }

        /// <summary>
        /// Matches a sequence of operations against the most recent operations in history.
        /// The sequence is matched starting from the most recent operation.
        /// </summary>
        /// <param name="expectedSequence">
        /// Array of operations to match, newest first.
        /// Each operation is represented as a tuple of (propertyName, newValue)
        /// </param>
        /// <returns>
        /// True if the sequence matches the most recent operations in order,
        /// false if there's a mismatch or insufficient history
        /// </returns>
        /// <example>
        /// var state = new ZoomCallState("call-123");
        /// state.OffHook = true;   // Operation 1
        /// state.Ring = true;      // Operation 2
        /// state.Mute = true;      // Operation 3
        /// 
        /// // Check if last 3 operations were (newest first): Mute=true, Ring=true, OffHook=true
        /// bool matched = state.MatchesOperationSequence(
        ///     ("Mute", true),
        ///     ("Ring", true),
        ///     ("OffHook", true)
        /// );
        /// </example>
        public bool MatchesOperationSequence(params (string propertyName, bool newValue)[] expectedSequence)
        {
            lock (_lock)
            {
                // Validate input
                if (expectedSequence == null || expectedSequence.Length == 0)
                    return false;

                // Check if we have enough history to match
                if (_operationHistory.Count < expectedSequence.Length)
                    return false;

                // Convert history to array and reverse to get most recent first
                var recentOperations = _operationHistory.ToArray();
                // The queue dequeues oldest first, so reversing it puts the newest entry at index
                // 0. That order must match the newest-first order of expectedSequence.
                Array.Reverse(recentOperations);

                // Match each operation in the expected sequence against the most recent operations
                for (int i = 0; i < expectedSequence.Length; i++)
                {
                    // Only the most recent operations are compared, and older extra history is
                    // ignored. For example, with a history of OffHook=true, Ring=false,
                    // OffHook=false, the pattern (OffHook,false),(Ring,false) matches.
                    var expected = expectedSequence[i];
                    var actual = recentOperations[i];

                    // Check if property name or new value doesn't match
                    if (actual.PropertyName != expected.propertyName ||
                        actual.NewValue != expected.newValue)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Determines if the most recent operations indicate a rejected call:
        /// the latest operation set OffHook to false, preceded by Ring set to false.
        /// </summary>
        /// <returns>True if the recent operations indicate a rejected call</returns>
        public bool IsCallRejected()
        {
            // Ring ending and OffHook then turning false, with no pickup recorded between them, is
            // treated as a rejected call.
            return MatchesOperationSequence(
                ("OffHook", false),
                ("Ring", false)
            );
        }

        /// <summary>
        /// Formats the operation history as a readable string for logging or debugging
        /// </summary>
        /// <returns>Formatted string representation of the operation history</returns>
        public string GetOperationHistoryString()
        {
            lock (_lock)
            {
                if (_operationHistory.Count == 0)
                    return "No operation history available.";

                // Unlike GetOperation, this prints the history oldest first.
                return string.Join(Environment.NewLine,
                    _operationHistory.Select(op => op.ToString()));
            }
        }

        /// <summary>
        /// Gets the number of operations currently in history
        /// </summary>
        /// <returns>Count of operations (0 to 10)</returns>
        public int GetOperationCount()
        {
            lock (_lock)
            {
                return _operationHistory.Count;
            }
        }

        /// <summary>
        /// Creates a copy of the current call state including operation history
        /// </summary>
        public ZoomCallState Clone()
        {
            lock (_lock)
            {
                // The CallStateOperation objects are shared with the clone and not copied, and
                // they have public setters, so editing one changes both histories.
                var clone = new ZoomCallState(CallId)
                {
                    _offHook = _offHook,
                    _mute = _mute,
                    _ring = _ring,
                    _hold = _hold
                };

                // Copy operation history
                foreach (var op in _operationHistory)
                {
                    clone._operationHistory.Enqueue(op);
                }

                return clone;
            }
        }
    }
}
