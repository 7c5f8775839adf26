/*
 * Callback contract receiving a file name, an operation time and free-text details.
 */
using System;

namespace GarteTo {
	public interface IErrorSign {
		void FailedToSign(String filename, DateTime operationTime, String details);
	}
}
