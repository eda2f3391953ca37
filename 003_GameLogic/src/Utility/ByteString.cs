/*
 * Pairs a string with its UTF-8 bytes: setting either property recomputes the other, while
 * assigning the public fields directly leaves them out of step.
 */
using System.Text;

namespace GameLogic.Utility
{
	public struct ByteString {
		public string _stringValue;
		public byte[] _byteValue;
		
		public string stringValue {
			get {
				return _stringValue;
			}
			set {
				_stringValue = value;
				_byteValue = System.Text.Encoding.UTF8.GetBytes(value);
			}
		}
		
		public byte[] byteValue {
			get {
				return _byteValue;
			}
			set {
				_stringValue = System.Text.Encoding.UTF8.GetString(value);
				_byteValue = value;
			}
		}
	}
}
