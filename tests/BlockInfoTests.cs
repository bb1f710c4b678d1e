using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using Utilities;
using Xunit;

namespace IxtaVio.Tests
{
    public class BlockInfoTests : TestBase
    {
        // Held open until the tests end, so that the client's read thread waits on it.
        static TcpClient service;

        [Serializable]
        class OtherInfo : BlockInfo
        {
            public OtherInfo() : base(@"C:\x.exe", BlockStatus.ASK, BlockStatus.ASK, BlockStatus.ASK, BlockStatus.ASK, BlockStatus.ASK) { }
        }

        [Fact]
        public void RulesAreEqualByPathIgnoringCase()
        {
            Assert.Equal(Rule(@"C:\App\X.exe", BlockStatus.ALLOW), Rule(@"c:\app\x.EXE", BlockStatus.BLOCK));
            Assert.NotEqual(Rule(@"C:\App\X.exe", BlockStatus.ALLOW), Rule(@"C:\App\Y.exe", BlockStatus.ALLOW));
        }

        [Fact]
        public void ASavedListLoadsBackAndOtherTypesAreRefused()
        {
            string folder = NewFolder();
            SaveRules(folder, Rule(@"C:\a.exe", BlockStatus.BLOCK), Rule(@"C:\b.exe", BlockStatus.ALLOW));
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                List<BlockInfo> loaded = BlockInfo.LoadBlockInfo();
                Assert.Equal(new[] { @"C:\a.exe", @"C:\b.exe" }, loaded.ConvertAll(b => b.BlockPath));
                Assert.Equal(BlockStatus.BLOCK, loaded[0].BlockHook);

                using (Stream stream = new FileStream("MyApplicationData.dat", FileMode.Create))
                    new BinaryFormatter().Serialize(stream, new List<BlockInfo> { new OtherInfo() });
                Assert.Empty(BlockInfo.LoadBlockInfo());
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
        }

        [Fact]
        public void AServedListOfOtherTypesIsRefused()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 16478);
            listener.Start();
            Client client = new Client();
            service = listener.AcceptTcpClient();
            listener.Stop();

            Task<List<BlockInfo>> served = Task.Run(() => client.GetBlockList());
            byte[] request = client.convertStringToBinary(new StreamReader(service.GetStream()).ReadLine());
            MemoryStream message = new MemoryStream();
            message.WriteByte(0);
            new BinaryFormatter().Serialize(message, new List<BlockInfo> { new OtherInfo() });
            new BinaryFormatter().Serialize(message, BitConverter.ToInt32(request, 1));
            StreamWriter writer = new StreamWriter(service.GetStream());
            writer.WriteLine(BitConverter.ToString(message.ToArray()).Replace("-", ""));
            writer.Flush();

            Assert.Null(served.Result);
        }
    }
}
