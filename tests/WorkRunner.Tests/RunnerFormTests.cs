using System.Text.Json.Nodes;using System.Windows.Forms;
namespace WorkRunner.Tests;
// The portable window under Xvfb (DISPLAY) against the stand-in controller.
public class RunnerFormTests{
 static IEnumerable<Control> All(Control parent)=>parent.Controls.Cast<Control>().SelectMany(c=>new[]{c}.Concat(All(c)));
 [Fact]public void WindowShowsTheAgentAndItsSelectorsWriteTheirFilesUntilStopped(){
  using var controller=new ControllerProcess();string state=Support.Temp();RunnerForm? form=null;
  var ui=new Thread(()=>{form=new RunnerForm(controller.Config,state);Application.Run(form);});ui.SetApartmentState(ApartmentState.STA);ui.Start();
  string Status()=>form?.IsHandleCreated==true?(string)form.Invoke(()=>All(form).OfType<System.Windows.Forms.TextBox>().Single(t=>t.Multiline).Text):"";
  Support.WaitFor(()=>Status().Contains("ожидает одобрения"));Assert.Equal("PrideNia WorkRunner 1.0.0 · скрипты",(string)form!.Invoke(()=>form.Text));
  Assert.Equal(0,controller.Run("approve",Support.Read(Path.Combine(state,"enrollment.request"))["device"]!.GetValue<string>()));Support.WaitFor(()=>Status().Contains("подключено"));
  form.Invoke(()=>{All(form).OfType<ComboBox>().Single().SelectedIndex=1;All(form).OfType<UpdateSelector>().Single().Checked=true;});
  Assert.Equal("system",Support.Read(Path.Combine(state,"network.json"))["proxy_mode"]!.GetValue<string>());Assert.True(Support.Read(Path.Combine(state,"update-policy.json"))["enabled"]!.GetValue<bool>());
  Support.WaitFor(()=>Status().Contains("подключено"));
  form.Invoke(()=>All(form).OfType<Button>().Single(b=>b.Text=="Остановить и отключиться").PerformClick());
  Assert.True(ui.Join(TimeSpan.FromSeconds(30)));Assert.False(form.Failed);
 }
}
