/*
 * Result codes for save and load operations; each enum has the single member GenericFailure.
 */
namespace BradeVik.KillerQueenX
{
    public enum SaveOpResult
    {
        GenericFailure
    }

    public enum LoadOpResult
    {
        GenericFailure
    }
}
