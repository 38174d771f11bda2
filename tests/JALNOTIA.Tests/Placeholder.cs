using Xunit;
namespace JALNOTIA.Tests { public class PlaceholderTests { [Fact] public void Runs() { Assert.True(true); } } }
