// DocumentStructuringConfig.cs imports this namespace but uses nothing from it.
namespace StructuringPath
{
}
