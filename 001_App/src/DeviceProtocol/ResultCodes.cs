/*
 * Names ten integer result codes, valued one to ten, as constants. Instances carry no state.
 */
namespace DeviceProtocol {
	public class ResultCodes {
		public const int CodeOne = 1;

		public const int CodeTwo = 2;

		public const int CodeThree = 3;

		public const int CodeFour = 4;

		public const int CodeFive = 5;

		public const int CodeSix = 6;

		public const int CodeSeven = 7;

		public const int CodeEight = 8;

		public const int CodeNine = 9;

		public const int CodeTen = 10;

		public ResultCodes() {
		}
	}
}
