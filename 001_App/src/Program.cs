/*
 * Runs the main menu on the LCD device; gz is disposed before device when the program exits.
 */
using System;
using GamePiZero.App;
using GamePiZero.Core;
using GamePiZero.Games;

Console.WriteLine("Hello, GamePiZero!");

using GamePiZeroST7789 device = new GamePiZeroST7789();
using var gz = new GamePiZero.Core.GamePiZero(device, new MainMenu());
gz.Run();

Console.WriteLine("Bye, GamePiZero!");
