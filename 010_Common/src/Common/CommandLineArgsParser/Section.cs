/*
 * Base of help sections; ShowMenu prints one, and it counts as empty when Description is null or
 * empty.
 */
namespace Obrinex.Common.CommandLineArgsParser
{
    public abstract class Section
    {
        public string Description { get; set; }
        
        protected virtual bool IsEmpty
        {
            get
            {
                return string.IsNullOrEmpty(Description);
            }
        }
        
        public abstract void ShowMenu();
    }
}
