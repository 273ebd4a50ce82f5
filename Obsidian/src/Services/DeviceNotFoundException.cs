/*
 * Exception whose message is always the resource text DeviceNotFoundMessage, marked as
 * IUserMessageException.
 */
using System;

namespace Obsidian.Services {
	public class DeviceNotFoundException : Exception, IUserMessageException {
		public DeviceNotFoundException(): base(Resources.UserMessages.DeviceNotFoundMessage) { }
	}
}
