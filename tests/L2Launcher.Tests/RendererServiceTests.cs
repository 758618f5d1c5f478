/*
 * RendererService: the mode is normalized into the client's arguments, and Validate reports the
 * first problem, checking the mode before any file.
 */
using L2Launcher.Services;
namespace L2Launcher.Tests;
public class RendererServiceTests
{
    [Theory]
    [InlineData("dx12","--renderer=dx12")]
    [InlineData("DX12","--renderer=dx11")]
    public void Arguments_use_the_normalized_mode(string mode,string arguments)
    {
        Assert.Equal(arguments,RendererService.Arguments(mode));
    }

    [Theory]
    [InlineData("DX12",true,"Unknown graphics mode.")]
    [InlineData("dx11",false,"matching graphics update")]
    [InlineData("dx12",true,"matching graphics update")]
    public void Validate_reports_the_first_problem(string mode,bool bootstrap,string error)
    {
        string system=TestKey.Folder();
        if(bootstrap)File.WriteAllText(Path.Combine(system,"SelleNo.exe"),"other bytes");
        Assert.Contains(error,Assert.Throws<InvalidOperationException>(()=>RendererService.Validate(system,mode)).Message);
    }

    [Fact]
    public void Supports_an_unknown_mode_is_false()
    {
        Assert.False(RendererService.Supports("vulkan"));
    }
}
