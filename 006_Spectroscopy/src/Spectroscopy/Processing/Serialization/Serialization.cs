// Namespaces imported by ReferenceWheelProcessor.cs and ReferenceBlockProcessor.cs; they hold no types.
namespace Obrinex.Spectroscopy.Processing.Serialization
{
}

namespace Obrinex.Spectroscopy.Processing.Deserialization
{
}
