/*
 * Bundles dungeon width and height with defaulted room count, room size bounds and braid
 * percentage.
 */
namespace DungeonsOfDespair.GameLogic;

public sealed record GenerationParameters(int Width,int Height,int Rooms=4,int RoomMinimum=3,int RoomMaximum=5,int BraidPercent=18);
