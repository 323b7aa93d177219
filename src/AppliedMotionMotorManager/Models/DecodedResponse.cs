/*
 * Wraps one command exchange: the command sent, the command echoed back, any value read, and
 * whether the reply was only a buffered acknowledgement. Two factories build the buffered case and
 * the successful case, and InCommandMismatch tells whether the echo matches what was sent.
 */
using System;

namespace AppliedMotionManager.Models
{
    public class DecodedResponse<TValue>
    {
        public DecodedResponse(
            string commandSent,
            string? commandReceived = null,
            TValue? valueRead = default,
            bool inBufferedState = false
        )
        {
            // Only commandSent is required; the other fields may stay null or default.
            if (string.IsNullOrWhiteSpace(commandSent))
                throw new ArgumentException(
                    $"'{nameof(commandSent)}' cannot be null or whitespace",
                    nameof(commandSent)
                );

            ValueRead = valueRead;
            CommandSent = commandSent;
            InBufferedState = inBufferedState;
            CommandReceived = commandReceived;
        }

        public static DecodedResponse<TValue> CreateBufferedResponse(string commandSent)
        {
            return new DecodedResponse<TValue>(commandSent, inBufferedState: true);
        }
        
        public static DecodedResponse<TValue> CreateValidResponse(string commandSent, TValue value)
        {
            // The sent command is also passed as the received one, so a response built here never
            // reports a mismatch.
            return new DecodedResponse<TValue>(commandSent,  commandSent, value);
        }

        public TValue? ValueRead { get; }
        public string CommandSent { get; }
        public bool InBufferedState { get; }
        public string? CommandReceived { get; }

        /// <summary>
        /// The comparison is ordinal and case-sensitive. A missing or blank echo counts as a
        /// mismatch, so a buffered response, which has no echo, always reports one.
        /// </summary>
        public bool InCommandMismatch()
        {
            if (string.IsNullOrWhiteSpace(CommandReceived))
                return true;

            return !string.Equals(CommandSent, CommandReceived);
        }
    }
}
