/*
 * Holds one result entry as settable, mostly nullable properties, without any validation.
 */
namespace ValriTor.FileClient
{
    // This is used in the Results file.
    internal class ResultFileInfo
    {
        public int EntryNumber { get; set; }    
        public string? FileId { get; set; }
        public string? BusinessItemId { get; set; }
        public string? ResultString { get; set; }

        public string? FileName { get; set; }

        public string? Message { get; set; }    
        /// <summary>
        /// Returns true whatever the properties hold.
        /// </summary>
        public bool IsComplete ()
        {
            return true;
        }
        public ResultFileInfo()
        {
        }
    }

}
