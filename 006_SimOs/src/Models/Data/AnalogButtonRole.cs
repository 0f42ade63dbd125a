/*
 * Numbers the four analog button positions, two top paddles and two shifters, from zero to three.
 */
namespace SimOs.Models.Data;

public enum AnalogButtonRole
{
    TopPaddleLeft = 0,
    ShifterLeft = 1,
    ShifterRight = 2,
    TopPaddleRight = 3
}
