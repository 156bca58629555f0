// Starts SmartBuild on the stand-in game and runs the player's commands from standard input.
using SmartBuild.Example;

var host = new Host(System.Console.WriteLine);
host.Start();
string line;
while ((line = System.Console.ReadLine()) != null)
{
    host.Run(line);
}
