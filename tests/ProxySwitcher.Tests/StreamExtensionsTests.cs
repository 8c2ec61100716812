namespace ProxySwitcher.Tests;

public class StreamExtensionsTests
{
    /// <summary>
    /// Reports CanSeek as false, so the copy cannot rely on Length or Position.
    /// </summary>
    private sealed class NonSeekableStream(byte[] data) : MemoryStream(data)
    {
        public override bool CanSeek => false;
    }

    [Fact]
    public void CopyTo_DeliversSeekableAndNonSeekableSourcesWhole()
    {
        // The byte values wrap at 256, so any dropped or misplaced chunk changes the compared
        // bytes.
        var data = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
        foreach (Stream source in new Stream[] { new MemoryStream(data), new NonSeekableStream(data) })
        {
            var target = new MemoryStream();
            StreamExtensions.CopyTo(source, target);
            Assert.Equal(data, target.ToArray());
        }
    }
}
