/// <summary>
/// Text keys; JsonController.GetText looks up each member's name in texts.json.
/// </summary>
public enum TextID
{
    wait_firmware_upgraded,
    firmware_updated_successfully,
    error_upgrading_firmware,
    ok
}
