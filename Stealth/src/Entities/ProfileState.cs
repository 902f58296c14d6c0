namespace Stealth.Entities
{
    public enum ProfileState
    {
        /// <summary>No browser runs for it.</summary>
        Closed,
        /// <summary>Beyond the free flavour's limit.</summary>
        Inactive,
        /// <summary>Its browser runs.</summary>
        Opened,
        /// <summary>Its browser has exited.</summary>
        Released,
        /// <summary>Its browser failed to start.</summary>
        Error
    }
}
