using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Utilities;
using Xunit;

namespace IxtaVio.Tests
{
    public class BlockInfoTests : TestBase
    {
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
    }
}
