/*
 * Checks that /ping answers 200 with fixed JSON naming the scene and version, and that an unknown
 * path answers 404 with an "unknown route" body.
 */
using Xunit;

namespace HS2_ZALNEZOSlotCommandServer.Tests
{
    public class PingTests : IClassFixture<HostFixture>
    {
        readonly HostFixture _h;
        public PingTests(HostFixture h) { _h = h; }

        [Fact]
        public void PingAnswersSceneAndVersion()
        {
            var r = _h.Get("/ping");
            Assert.Equal(200, r.Status);
            Assert.Equal("{\"ok\":true,\"scene\":\"maker\",\"ver\":\"4.5.18\"}", r.Body);
        }

        [Fact]
        public void UnknownRouteIs404()
        {
            var r = _h.Get("/nosuch");
            Assert.Equal(404, r.Status);
            Assert.Contains("unknown route", r.Body);
        }
    }
}
