/*
 * Holds the fields of one file result entry, and IsComplete returns true whatever they contain.
 */
namespace ValriTor
{
	namespace FileClient
	{
		class ResultFileInfo
		{
			public int EntryNumber { get; set; }
			public string FileId { get; set; }
			public string BusinessItemId { get; set; }
			public string ResultString { get; set; }
			public string FileName { get; set; }
			public string Message { get; set; }

			public bool IsComplete()
			{
				return true;
			}
		}
	}
}
