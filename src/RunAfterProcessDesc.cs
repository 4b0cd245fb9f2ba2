/*
 * Name, path and checked flag of the process GetRunAfterProcess returns.
 */
namespace InstInterface
{
    public class RunAfterProcessDesc
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public bool Checked { get; set; }
    }
}
