namespace RalraRex
{
    public partial class MPBClient
    {
        /// <summary>The repair tool program, as the server hands it out.</summary>
        public byte[] getRepairTool()
        {
            return _client.getRepairTool();
        }
    }
}
