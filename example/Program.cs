// The example: the host's part, one command a line from standard input (see README.md).
using Example;

var host = new Host();
string line;
while (!host.Quit && (line = Console.ReadLine()) != null) host.Do(line);
