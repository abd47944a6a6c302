namespace ActuallyWorkingEmployees.Features
{
    /// <summary>One part of the mod; FeatureHost creates, ticks and resets every implementation.</summary>
    internal interface IFeature
    {
        string Name { get; }
        void Init();
        /// <summary>Each frame while a world is loaded, with the frame's seconds.</summary>
        void Tick(float dt);
        /// <summary>When the world is left.</summary>
        void Reset();
    }
}
