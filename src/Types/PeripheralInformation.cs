/*
 * A device attached to the machine, such as a monitor. A record, so two entries with the same
 * type, name and serial number are equal; Agent relies on this to find newly attached devices.
 */
namespace ValleTra.Types
{
    public record PeripheralInformation(PeripheralType PeripheralType, string Name, string SerialNumber);
}
