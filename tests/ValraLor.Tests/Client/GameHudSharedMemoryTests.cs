using System.IO.MemoryMappedFiles;
using ValraLor.Client.Services.GameplayHud;
using Xunit;

namespace ValraLor.Client.Services.GameplayHud
{
    /// <summary>Gives the linked atomic helpers a view over an anonymous mapping.</summary>
    internal sealed partial class GameHudSharedMemory
    {
        private readonly MemoryMappedViewAccessor view;

        public GameHudSharedMemory(MemoryMappedViewAccessor view) => this.view = view;

        public uint Read32(int offset) => AtomicRead32(offset);
        public void Write32(int offset, uint value) => AtomicWrite32(offset, value);
        public void Write64(int offset, long value) => AtomicWrite64(offset, value);
        public void UpdateFlags(uint set, uint clear) => AtomicUpdateFlags(set, clear);
    }
}

namespace ValraLor.Tests.Client
{
    public class GameHudSharedMemoryTests
    {
        [Fact]
        public void AtomicFieldsReadAndWriteTheMappedHeader()
        {
            using var mapping = MemoryMappedFile.CreateNew(null, 4800);
            using var view = mapping.CreateViewAccessor();
            var memory = new GameHudSharedMemory(view);

            view.Write(72, 0b1_0001u);
            memory.UpdateFlags(set: 0b0110u, clear: 0b0001u);
            memory.Write32(132, 7u);
            memory.Write64(32, 0x1122334455667788);

            Assert.Equal(0b1_0110u, view.ReadUInt32(72));
            Assert.Equal(7u, memory.Read32(132));
            Assert.Equal(0x1122334455667788, view.ReadInt64(32));
            Assert.Throws<ArgumentOutOfRangeException>(() => memory.Read32(4798));
            Assert.Throws<ArgumentOutOfRangeException>(() => memory.Write64(36, 1));
        }
    }
}
