/*
 * A Unity asset, created from the Installers menu, that gathers the inspector-edited Settings
 * blocks of many systems. When Zenject runs the installer, InstallBindings registers each block as
 * an instance in the container, so a class whose inject method takes that Settings type receives
 * this asset's values; GenerationParametersRenderer and GhostRendererGroup both take theirs this
 * way.
 */
using UnityEngine;
using Zenject;

[CreateAssetMenu(fileName = "GameSettingsInstaller", menuName = "Installers/GameSettingsInstaller")]
public class GameSettings : ScriptableObjectInstaller
{
    public TetraConstruct.Settings playSettings;
    public FPSControl.Settings fpsSettings;
    public OptionsManager.Settings optionsSettings;
    public BuildAnim.Settings buildAnimSettings;
    public WorldManager.Settings worldSettings;
    public ResearchNotifier.Settings researchSettings;
    public InputOutputViewGroup.Settings inputOutputSettings;
    public Player.Settings playerSettings;
    public PlacementSystem.Settings placementSystems;
    public GhostRendererGroup.Settings ghostSettings;
    public HighlightGroup.Settings highlightSettings;
    public VRPlayerInteraction.Settings vrSettings;
    public AsyncSectorLoader.Settings loadingSettings;
    public ChunkLoader.Settings artChunkSettings;
    public GenerationParametersRenderer.Settings generationRendererSettings;
    public DestructionTool.Settings destructionSettings;
    public PlacingTool.Settings placingSettings;
    public MenuTool.Settings menuSettings;
    public InspectionTool.Settings inspectionSettings;
    public GreebleComputeBuilder.Settings greebleSettings;
    public CullingManager.Settings cullingSettings;
    public NearToPlayerComputeRenderer.Settings nearToPlayerSettings;
    public PlayerInventoryObserver.Settings inventoryObserverSettings;
    public PlayerConstructionObserver.Settings playerConstructionObserverSettings;
    public ElevatorLinePositioner.Settings elevatorLinePositionerSettings;

    public override void InstallBindings()
    {
        // All 25 fields are bound here; a new Settings field has to be added to this list as well,
        // or nothing receives it through injection.
        Container.BindInstances(optionsSettings, elevatorLinePositionerSettings, inventoryObserverSettings, playerConstructionObserverSettings, fpsSettings, playSettings, buildAnimSettings, worldSettings, researchSettings, playerSettings, placementSystems, greebleSettings, ghostSettings, highlightSettings, vrSettings, loadingSettings, inputOutputSettings, artChunkSettings, destructionSettings, placingSettings, menuSettings, inspectionSettings, cullingSettings, nearToPlayerSettings, generationRendererSettings);
    }
}
