/*
 * Checks that a version marked read through one AnnounceReadManager is still reported read by a
 * new instance, while a version never marked stays unread.
 */
using V_Shift;
using Xunit;

namespace VShift.Tests
{
    public class AnnounceReadManagerTests
    {
        [Fact]
        public void AVersionMarkedReadStaysReadForANewInstance()
        {
            var first = new AnnounceReadManager();
            first.MarkAsRead(7001);
            Assert.True(first.IsRead(7001));

            // A fresh instance can only answer true here if the read mark outlives the instance
            // that set it.
            var second = new AnnounceReadManager();
            Assert.True(second.IsRead(7001));
            Assert.False(second.IsRead(7002));
        }
    }
}
