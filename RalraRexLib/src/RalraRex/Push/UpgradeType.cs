namespace RalraRex.Push
{
    /// <summary>
    /// What an upgraded push reports: the licence upgrades that Settings tells apart.
    /// </summary>
    public enum UpgradeType
    {
        trial,
        hourly,
        video,
        filemax5,
        network
    }
}
