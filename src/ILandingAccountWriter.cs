namespace TelriRex.Integration.AspNetCore;
