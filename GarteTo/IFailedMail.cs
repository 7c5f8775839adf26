/*
 * Two callbacks with identical parameters: a file name, an operation time and details.
 */
using System;

namespace GarteTo {
	public interface IFailedMail {
		void FailedToSendMail(String filename, DateTime operationTime, String details);

		void Mismatch(String filename, DateTime operationTime, String details);
	}
}
