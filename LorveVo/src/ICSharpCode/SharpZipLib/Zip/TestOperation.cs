/*
 * Stages of a test run, numbered in order from Initialising to Complete.
 */
namespace ICSharpCode.SharpZipLib.Zip {
	internal enum TestOperation : int {
		Initialising = 0,

		EntryHeader = 1,

		EntryData = 2,

		EntryComplete = 3,

		MiscellaneousTests = 4,

		Complete = 5
	}
}
