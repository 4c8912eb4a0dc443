using UnityEngine;
using Xunit;

namespace RecoveryFleet.Tests
{
    public class ModelsTests
    {
        [Fact]
        public void ShippedModelsLoadAndAttach()
        {
            using (var models = new Models())
                foreach (Models.Hull hull in new[] { models.Get(true), models.Get(false), models.Helicopter() })
                {
                    var parent = new GameObject("Ship").transform;
                    Transform root = hull.Attach(parent, new Transform[2]);
                    Assert.Equal(parent, root.parent);
                    Assert.NotNull(root.GetChild(0).gameObject.GetComponent<MeshFilter>().sharedMesh);
                }
        }
    }
}
