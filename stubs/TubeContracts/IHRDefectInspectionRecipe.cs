// Stand-in for the maker's TubeContracts assembly: IHRDefectInspectionRecipe, a fine (HR) defect filter recipe with SMALL/MEDIUM/LARGE presets.
namespace TubeContracts.Configuration
{
    public interface IHRDefectInspectionRecipe
    {
        int MinWidth { get; set; }
        int MinHeight { get; set; }
        int MinDensityInPercent { get; set; }

        void SetRecipeDefaultValues(string recipeKey);
    }
}
