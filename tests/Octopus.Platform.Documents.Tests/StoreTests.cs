using Octopus.Platform.Documents.Model.Users;
using Xunit;

namespace Octopus.Platform.Documents.Tests
{
    public class StoreTests
    {
        [Fact]
        public void Smoke()
        {
            using (var store = Stores.NewInMemory())
            {
                using (var session = store.OpenSession()) { session.Store(new Team { Name = "a" }); session.SaveChanges(); }
                using (var session = store.OpenSession()) { Assert.Equal("a", session.Load<Team>("teams/1").Name); }
            }
        }
    }
}
