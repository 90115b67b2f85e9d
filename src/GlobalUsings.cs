global using Bee.Definition;
global using LorritixExchangeTool.tools;
