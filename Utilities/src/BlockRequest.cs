using System;

namespace Utilities
{
    /// <summary>
    /// Sent by the service to the client (message 5) to ask the user about a program or driver.
    /// </summary>
    [Serializable]
    public class BlockRequest
    {
        public int processId;
        public BlockType blockType;
        public string imageName;

        public BlockRequest(int processId, BlockType blockType, string imageName)
        {
            this.processId = processId;
            this.blockType = blockType;
            this.imageName = imageName;
        }
    }
}
