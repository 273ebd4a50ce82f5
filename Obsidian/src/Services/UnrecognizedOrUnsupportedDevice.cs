/*
 * Exception with the fixed resource message UnrecognizedOrUnsupportedMessage that also keeps the
 * hardware id given to its constructor.
 */
using System;

namespace Obsidian.Services {
    public class UnrecognizedOrUnsupportedDevice: Exception, IUserMessageException {
        public UnrecognizedOrUnsupportedDevice(int hardwareId): base(Resources.UserMessages.UnrecognizedOrUnsupportedMessage) {
            HardwareId = hardwareId;
        }
		/// <summary>
		/// The public setter lets code change the id after construction.
		/// </summary>
		public int HardwareId { get; set; }
	}
}
