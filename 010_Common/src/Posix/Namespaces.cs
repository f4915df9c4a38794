// Namespaces that callers import (using directives) without using any of their types here.
// Declaring them lets those using directives resolve.

namespace Obrinex.Posix { }

namespace Obrinex.Extensions { }

namespace Obrinex.Common.Extensions { }

namespace Obrinex.Common.Information { }
