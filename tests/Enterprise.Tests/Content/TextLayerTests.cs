/*
 * Checks that a text line deserialized from JSON gets a box enclosing its word rectangles, while a
 * word without a rectangle adds nothing.
 */
using System.Linq;
using MIVONEX.Extensions.TextLayer;
using Newtonsoft.Json;
using Xunit;

namespace Enterprise.Tests.Content
{
    public class TextLayerTests
    {
        [Fact]
        public void LineBoxEnclosesAllItsWords()
        {
            // the second word stands 2 px higher; the third was stored without a rectangle
            var layer = JsonConvert.DeserializeObject<FullPageTextLayer>(@"{ ""xres"": 300, ""yres"": 300, ""l"": [ { ""w"": [
                { ""t"": ""Invoice"", ""r"": { ""l"": 10, ""t"": 10, ""w"": 50, ""h"": 20 } },
                { ""t"": ""4711"", ""r"": { ""l"": 70, ""t"": 8, ""w"": 30, ""h"": 20 } }, { ""t"": ""EUR"" } ] } ] }");

            Rectangle box = layer.GetTextLines().Single().BoundingRectangle;
            // Top 8 comes from the raised word; right is 70 + 30 = 100 and bottom is 10 + 20 = 30,
            // both from the word rectangles.
            Assert.Equal(new[] { 10, 8, 100, 30 }, new[] { box.Left, box.Top, box.Right, box.Bottom });
        }
    }
}
