/// <summary>
/// Which controller maps a match game mode wants: gameplay or menu navigation.
/// </summary>
public enum ControllerScheme
{
    Game,
    UI
}
