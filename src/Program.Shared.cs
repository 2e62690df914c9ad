global using System.Diagnostics;
global using System.ComponentModel;
global using System.Text.Json;
global using System.Text.Json.Serialization;
global using System.Globalization;
global using System.Runtime.InteropServices;
global using System.Security.Cryptography;
global using System.Security.Cryptography.X509Certificates;

namespace ValreVio.Agent.DeploymentWorker;
