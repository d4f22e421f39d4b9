// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: SystemStates, the camera, reference, inspection and production states and whether another set needs a change.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class SystemStates
    {
        public SystemState Camera { get; set; }

        public SystemState Reference { get; set; }

        public SystemState Inspection { get; set; }

        public SystemState Production { get; set; }

        /// True when aRequested differs from these states in any part.
        public bool ChangeRequired(SystemStates aRequested)
        {
            return this.Camera != aRequested.Camera || this.Reference != aRequested.Reference
                || this.Inspection != aRequested.Inspection || this.Production != aRequested.Production;
        }
    }
}
