/*
 * The gender recorded in a birth profile, shared by every fortune-telling product.
 */
namespace FortuneKit.Domain;

public enum Gender
{
    Male,
    Female,
    Unknown
}
