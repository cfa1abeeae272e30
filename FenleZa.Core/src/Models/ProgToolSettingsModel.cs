/*
 * Holds two saved string settings, LastBaud and LockedDirectory, with no validation.
 */
namespace FenleZa.Core.Models
{
    public class ProgToolSettingsModel
    {
        public string LastBaud { get; set; }
        public string LockedDirectory { get; set; }
    }
}
