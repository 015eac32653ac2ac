/*
 * Selects the kind of control a setting gets and which value types it accepts.
 */
namespace ModMenu
{
    public enum SettingType
    {
        Checkbox = 0,
        Slider = 1,
        Textbox = 2,
        Choice = 3,
    }
}
