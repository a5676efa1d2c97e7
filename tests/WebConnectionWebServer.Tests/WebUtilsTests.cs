/*
 * Checks that FormVarsToObject skips a form value that can't be converted, keeps the property's
 * default, and still sets the other properties from the form.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Westwind.WebConnection;
using Xunit;

namespace WebConnectionWebServer.Tests
{
    public class WebUtilsTests
    {
        public class Order
        {
            /// <summary>
            /// The default of 5 is what the test expects to survive.
            /// </summary>
            public int Quantity { get; set; } = 5;
            public string Name { get; set; }
        }

        [Fact]
        public void FormVarsToObjectSkipsValueThatDoesNotConvertAndSetsTheRest()
        {
            var context = new DefaultHttpContext();
            context.Request.Form = new FormCollection(new Dictionary<string, StringValues>
            {
                ["Quantity"] = "",
                ["Name"] = "ann"
            });
            var order = new Order();

            WebUtils.FormVarsToObject(order, null, context);

            // An empty string doesn't convert to int, so Quantity keeps 5 while Name is still set.
            Assert.Equal(5, order.Quantity);
            Assert.Equal("ann", order.Name);
        }
    }
}
