/*
 * Checks that NumberComparer puts null first, then numbers in numeric order with a suffixed number
 * after its bare one, then other text ignoring case.
 */
using System.Linq;
using ObriNo.Core.Comparers;
using Xunit;

namespace ObriNo.Tests
{
    public class NumberComparerTests
    {
        [Fact]
        public void NumbersSortAsPeopleReadThem()
        {
            var sorted = new[] { "A", "11", "10A", null, "2", "10", "b1", "B2" }.OrderBy(x => x, new NumberComparer()).ToArray();

            Assert.Equal(new[] { null, "2", "10", "10A", "11", "A", "b1", "B2" }, sorted);
        }
    }
}
