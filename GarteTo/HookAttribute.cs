/*
 * Marker attribute with no parameters or members; only its presence carries meaning.
 */
using System;


namespace GarteTo {
	public class HookAttribute : System.Attribute {
		public HookAttribute() : base() {
		}
	}
}
