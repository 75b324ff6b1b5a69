<h1>Repositories</h1>
{#if signedIn}<p>Signed in.</p>{/if}
<form data-method="configure">
<input name="workingDirectory" value="{config.workingDirectory}" placeholder="working directory">
<button type="button" data-method="openDialog">Choose...</button>
<select name="codeEditor">
<option value="VisualStudioCode">Visual Studio Code</option>
<option value="Sublime">Sublime</option>
<option value="Atom">Atom</option>
</select>
<input name="mode" value="{config.mode}" placeholder="mode">
<button>Save</button>
</form>
<form data-method="addRepository">
<input name="id" placeholder="id">
<input name="name" placeholder="name">
<input name="path" placeholder="path">
<input name="branch" value="master">
<button>Add</button>
</form>
<ul>
{#for repo in repositories}
<li>
<b>{repo.name}</b> ({repo.id}) {repo.path}
<form>
<input type="hidden" name="repositoryId" value="{repo.id}">
<input name="paths" placeholder="paths, comma separated">
<input name="message" placeholder="commit message">
<button data-method="initialize">initialize</button>
<button data-method="stage">stage</button>
<button data-method="commit">commit</button>
<button data-method="changes">changes</button>
<button data-method="pull">pull</button>
<button data-method="push">push</button>
<button data-method="forcePull">force pull</button>
</form>
</li>
{/for}
</ul>
