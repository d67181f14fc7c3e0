// Stand-in for Jotunn's CustomRecipe: a mod recipe (the game's Recipe it wraps).
namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        public Recipe Recipe { get; }
        public bool FixReference { get; set; }
        public bool FixRequirementReferences { get; set; }

        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences)
        {
            Recipe = recipe;
            FixReference = fixReference;
            FixRequirementReferences = fixRequirementReferences;
        }

        public override string ToString() => Recipe != null ? Recipe.name : "<null>";
    }
}
