using BLL;
using Xunit;

namespace BLL.Tests
{
    public class ApplicationTests
    {
        [Fact]
        public void GetApplication_ReadsTheApplicationRow()
        {
            var application = ApplicationManager.GetApplication();

            Assert.NotNull(application);
            Assert.Equal(1, application.Id);
        }
    }
}
