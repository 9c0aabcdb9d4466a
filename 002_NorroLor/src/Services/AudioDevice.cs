/*
 * Holds an audio device's identity and channel counts, and defines an exception that pairs a
 * message with a SIPErrorType.
 */
using System;

namespace NorroLor.Services
{
    public class AudioDevice
    {
        public int Id { get; }
        public string Name { get; }
        public int InputChannels { get; }
        public int OutputChannels { get; }

        public AudioDevice(int id, string name, int inputChannels = 0, int outputChannels = 0)
        {
            Id = id;
            Name = name;
            InputChannels = inputChannels;
            OutputChannels = outputChannels;
        }

        /// <summary>
        /// A device counts as input or output only with at least one channel; left at the default
        /// zero counts, it is neither.
        /// </summary>
        public bool IsInputDevice => InputChannels > 0;
        public bool IsOutputDevice => OutputChannels > 0;
    }

    public class SIPException : Exception
    {
        public SIPErrorType ErrorType { get; }

        public SIPException(string message, SIPErrorType errorType)
            : base(message)
        {
            // Read-only, so the category set when thrown stays fixed.
            ErrorType = errorType;
        }
    }
}
