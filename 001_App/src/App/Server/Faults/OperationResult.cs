namespace App.Server.Faults {
/// <summary>
/// Outcome of one fob step: a new result counts as a success with no message until a step sets
/// otherwise.
/// </summary>
internal class OperationResult {

	private bool success = true;
	private string message;

	public bool IsSuccess() {
		return success;
	}

	public void SetSuccess(bool success) {
		this.success = success;
	}

	public string GetMessage() {
		return message;
	}

	public void SetMessage(string message) {
		this.message = message;
	}
}

}
