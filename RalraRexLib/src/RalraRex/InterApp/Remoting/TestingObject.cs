/*
 * Serializable remoted object carrying a total file count, current file counter and percentage.
 */
using System;

namespace RalraRex.InterApp.Remoting
{
    [Serializable]
    public class TestingObject : RemotedObject
    {
        public long totalFiles { get; set; }
        public long currentFile { get; set; }
        public float percentage { get; set; }
    }
}
