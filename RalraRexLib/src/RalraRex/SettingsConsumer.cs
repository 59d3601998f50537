namespace RalraRex
{
    //this will only list possible consumers of setting, will be used when backward compatibility should be kept
    public enum SettingsConsumer
    {
        APP,
        SERVICE
    }
}
